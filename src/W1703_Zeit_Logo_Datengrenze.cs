/*
 * Keeps a per-user trial record protected with DPAPI, holding first start, last run, extensions
 * used, a full-version flag and a sticky clock-rollback flag, and stores it at the given license
 * path and also at a durable copy under the product root. Evaluate merges both copies, recomputes
 * expiry and days left, then writes both copies back, while ApplyCode runs Evaluate first and then
 * matches a code's SHA-256 hash against the configured hashes. The demo helpers draw a rotated
 * watermark and return a CSV marker while the base edition is time limited and not activated. The
 * right-logo helpers prefer a user-chosen image in the data folder and otherwise fall back to a
 * file beside the executable. Usage statistics count function ids in memory and merge them into a
 * CSV when Flush runs, and both the statistics and the license copies are written through a
 * uniquely named temp file that then replaces the target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    // --- Zeitwächter mit DPAPI, Backup und DateTime.UtcNow ---
    internal static class W1703LicenseManager
    {
        /// <summary>
        /// Passed to both Protect and Unprotect, so a record protected with other entropy, or by
        /// another Windows user because the scope is CurrentUser, fails to unprotect and ReadOne
        /// then reports it as a rollback.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SchiesssportManagerW-W1703-LicenseState-v2");

        public static W1703LicenseStatus Evaluate(string licenseFile)
        {
            DateTime now = DateTime.UtcNow;
            // The owner-master edition gets an unlimited status and neither reads nor writes any
            // license file.
            if (W1703EditionConfig.OwnerMaster)
            {
                return new W1703LicenseStatus { FirstStartUtc = now, LastRunUtc = now, ExpiresUtc = DateTime.MaxValue, FullVersion = true, ClockRollbackDetected = false, DaysRemaining = int.MaxValue, IsExpired = false };
            }

            W1703LicenseStatus state = Read(licenseFile);
            // FirstStartUtc is still MinValue only when neither copy gave a start time, so the
            // trial clock starts now; an unreadable copy still carries its rollback flag.
            if (state.FirstStartUtc == DateTime.MinValue)
            {
                state.FirstStartUtc = now;
                state.LastRunUtc = now;
                state.ExtensionsUsed = 0;
                state.FullVersion = W6320Activation.IsFullVersion || !W1703EditionConfig.BaseTimeLimited;
            }
            state.FullVersion = W6320Activation.IsFullVersion || !W1703EditionConfig.BaseTimeLimited;
            // Tolerates up to 12 hours of backward clock movement; with a last run at 10:00, a
            // current time of 21:59 on the previous day is below the 22:00 limit and counts as a
            // rollback.
            bool rollback = now < state.LastRunUtc.AddHours(-12);
            // The counted time never falls below the stored last run, so setting the clock back
            // within the tolerance gains no extra days.
            DateTime countedNow = now > state.LastRunUtc ? now : state.LastRunUtc;
            // Expiry is recomputed on every call as exactly 45 days after the earliest known first
            // start.
            state.ExpiresUtc = state.FirstStartUtc.AddDays(45);
            // OR-ed in, so once a rollback is recorded it stays set in every later write.
            state.ClockRollbackDetected |= rollback;
            state.IsExpired = W1703EditionConfig.TimeLimited && !state.FullVersion && (state.ClockRollbackDetected || countedNow >= state.ExpiresUtc);
            // Rounds up partial days, so 3.2 days left shows as 4 and 0.1 shows as 1; an expired
            // state shows 0, and a full or unlimited edition shows int.MaxValue.
            state.DaysRemaining = state.FullVersion || !W1703EditionConfig.TimeLimited ? int.MaxValue : state.IsExpired ? 0 : Math.Max(0, (int)Math.Ceiling((state.ExpiresUtc - countedNow).TotalDays));
            // Persisting the counted time makes it the reference point for the next rollback
            // check.
            state.LastRunUtc = countedNow;
            Write(licenseFile, state);
            return state;
        }

        public static string ApplyCode(string licenseFile, string code)
        {
            // In a base-time-limited edition the code is never examined, and the result depends
            // only on the activation state.
            if (W1703EditionConfig.BaseTimeLimited)
            {
                return W6320Activation.IsFullVersion ? "FULL" : "INVALID";
            }

            // Evaluating first makes the state current and persisted before any code changes it.
            W1703LicenseStatus state = Evaluate(licenseFile);
            // A null code hashes as the empty string, and whitespace around the code is ignored.
            string hash = Sha256(code == null ? "" : code.Trim());
            // A blank configured hash disables that kind of code, so an empty input can never
            // match it.
            if (!string.IsNullOrWhiteSpace(W1703EditionConfig.FullVersionHash) && string.Equals(hash, W1703EditionConfig.FullVersionHash, StringComparison.OrdinalIgnoreCase))
            {
                state.FullVersion = true;
                state.IsExpired = false;
                Write(licenseFile, state);
                return "FULL";
            }
            if (!string.IsNullOrWhiteSpace(W1703EditionConfig.Extension1Hash) && string.Equals(hash, W1703EditionConfig.Extension1Hash, StringComparison.OrdinalIgnoreCase))
            {
                // Extension 1 can be applied once; repeating it returns USED1 and writes nothing.
                if (state.ExtensionsUsed >= 1) return "USED1";
                state.ExtensionsUsed = 1;
                state.IsExpired = false;
                Write(licenseFile, state);
                return "EXT1";
            }
            if (!string.IsNullOrWhiteSpace(W1703EditionConfig.Extension2Hash) && string.Equals(hash, W1703EditionConfig.Extension2Hash, StringComparison.OrdinalIgnoreCase))
            {
                if (state.ExtensionsUsed >= 2) return "USED2";
                // Extension 2 is accepted only after extension 1, otherwise the result is ORDER
                // and nothing is written.
                if (state.ExtensionsUsed < 1) return "ORDER";
                state.ExtensionsUsed = 2;
                state.IsExpired = false;
                Write(licenseFile, state);
                return "EXT2";
            }
            return "INVALID";
        }

        /// <summary>
        /// Merges the two copies so that deleting one of them does not restart the trial: the
        /// earliest valid first start, the latest last run and either rollback flag win.
        /// </summary>
        private static W1703LicenseStatus Read(string licenseFile)
        {
            W1703LicenseStatus local = ReadOne(licenseFile);
            W1703LicenseStatus durable = ReadOne(DurableClockPath);
            // If the local copy has no start time, the durable one is taken as it is, which may
            // also be MinValue.
            if (local.FirstStartUtc == DateTime.MinValue)
            {
                local.FirstStartUtc = durable.FirstStartUtc;
            }
            else if (durable.FirstStartUtc != DateTime.MinValue && durable.FirstStartUtc < local.FirstStartUtc)
            {
                local.FirstStartUtc = durable.FirstStartUtc;
            }
            if (durable.LastRunUtc > local.LastRunUtc)
            {
                local.LastRunUtc = durable.LastRunUtc;
            }
            local.ClockRollbackDetected |= durable.ClockRollbackDetected;
            return local;
        }

        private static string DurableClockPath
        {
            get
            {
                return Path.Combine(W1703DataSeparation.ProductRoot, "LIZENZ", "demozeit.dat");
            }
        }
        /// <summary>
        /// Expects six pipe-separated fields: first-start ticks, last-run ticks, extensions used,
        /// full flag, rollback flag and a non-empty identity, whose value is not compared here.
        /// </summary>
        private static W1703LicenseStatus ReadOne(string licenseFile)
        {
            var status = new W1703LicenseStatus();
            try
            {
                // A missing file gives a blank status with no rollback flag, which Evaluate treats
                // as a first start.
                if (!File.Exists(licenseFile)) return status;
                byte[] protectedBytes = File.ReadAllBytes(licenseFile);
                byte[] plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                string[] parts = Encoding.UTF8.GetString(plain).Split('|');
                if (parts.Length != 6 || string.IsNullOrWhiteSpace(parts[5])) throw new InvalidDataException();
                status.FirstStartUtc = new DateTime(long.Parse(parts[0], CultureInfo.InvariantCulture), DateTimeKind.Utc);
                status.LastRunUtc = new DateTime(long.Parse(parts[1], CultureInfo.InvariantCulture), DateTimeKind.Utc);
                status.ExtensionsUsed = int.Parse(parts[2], CultureInfo.InvariantCulture);
                status.FullVersion = parts[3] == "1";
                status.ClockRollbackDetected = parts[4] == "1";
                // A record without a start time, or with a last run before its start, is rejected
                // like a corrupt one.
                if (status.FirstStartUtc == DateTime.MinValue || status.LastRunUtc < status.FirstStartUtc) throw new InvalidDataException();
            }
            catch
            {
                // Any failure, whether decryption, parsing or validation, yields a blank record
                // flagged as a rollback, so a time-limited, non-full edition becomes expired.
                return new W1703LicenseStatus { ClockRollbackDetected = true };
            }
            return status;
        }

        private static void Write(string licenseFile, W1703LicenseStatus state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(licenseFile));
            string payload = state.FirstStartUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
                state.LastRunUtc.Ticks.ToString(CultureInfo.InvariantCulture) + "|" +
                state.ExtensionsUsed.ToString(CultureInfo.InvariantCulture) + "|" +
                (state.FullVersion ? "1" : "0") + "|" +
                (state.ClockRollbackDetected ? "1" : "0") + "|" +
                W1703EditionConfig.LicenseIdentity;
            // The same protected bytes go to both locations, so the two copies agree after every
            // write.
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(payload), Entropy, DataProtectionScope.CurrentUser);
            // The durable copy is written first; an exception here leaves the license file
            // unchanged and propagates to the caller.
            WriteClockAtomic(DurableClockPath, protectedBytes);
            WriteClockAtomic(licenseFile, protectedBytes);
        }

        // Der Zeitanker wird stets vollständig in eine Tempdatei geschrieben und danach ersetzt.
        private static void WriteClockAtomic(string path, byte[] value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A GUID suffix keeps concurrent writers from sharing a temp file.
            string temporary = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // CreateNew fails rather than overwriting if the temp name somehow exists.
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(value, 0, value.Length);
                    // Flush(true) pushes the bytes to disk before the swap, so the target is
                    // replaced only by complete content.
                    stream.Flush(true);
                }
                if (File.Exists(path))
                {
                    // No backup file is kept, and metadata errors during the replace are ignored.
                    File.Replace(temporary, path, null, true);
                }
                else
                {
                    File.Move(temporary, path);
                }
            }
            finally
            {
                // Removes the temp file when the replace or move failed; the original exception
                // still propagates.
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        private static string Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Produces lowercase hex without separators, so bytes AB and CD become "abcd".
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", "").ToLowerInvariant();
            }
        }
    }

    // ---------------------------------------------------------------
    // Demo-Kennzeichnung von Ausgaben
    // ---------------------------------------------------------------
    internal static class W6320DemoOutput
    {
        public static bool IsDemo
        {
            get { return W1703EditionConfig.BaseTimeLimited && !W6320Activation.IsFullVersion; }
        }

        public static void DrawWatermark(Graphics graphics, Rectangle bounds)
        {
            // Outside demo mode, or with no Graphics object, nothing is drawn.
            if (!IsDemo || graphics == null) return;
            // Saving and restoring the graphics state keeps the translation, rotation and
            // smoothing from leaking to the caller's later drawing.
            GraphicsState state = graphics.Save();
            try
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Moving the origin to the centre of the bounds lets the rotation pivot there, and
                // drawing at minus half the measured size centres the text on that point.
                graphics.TranslateTransform(bounds.Left + bounds.Width / 2f, bounds.Top + bounds.Height / 2f);
                graphics.RotateTransform(-32f);
                using (Font font = new Font("Segoe UI", 42f, FontStyle.Bold))
                using (Brush brush = new SolidBrush(Color.FromArgb(92, 185, 28, 28)))
                {
                    string text = W500Localization.ProgramText("DEMO – 45-TAGE-LAUFZEITVERSION");
                    var size = graphics.MeasureString(text, font);
                    graphics.DrawString(text, font, brush, -size.Width / 2f, -size.Height / 2f);
                }
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        public static string CsvMarker
        {
            // Empty outside demo mode, so callers can write the marker unconditionally.
            get { return IsDemo ? "DEMO;45-TAGE-LAUFZEITVERSION" : ""; }
        }
    }

    // ---------------------------------------------------------------
    // Rechtes Dashboard-Logo
    // ---------------------------------------------------------------
    internal static class W1703RightLogo
    {
        public static string UserLogoPath(string dataSubfolder)
        {
            return Path.Combine(W1703DataSeparation.DataRoot(dataSubfolder), "dashboard-right-logo.png");
        }

        public static string Resolve(string dataSubfolder, string defaultFile)
        {
            string userFile = UserLogoPath(dataSubfolder);
            // A user file is used only while the edition allows editing; otherwise the default
            // always applies.
            if (W1703EditionConfig.RightLogoEditable && File.Exists(userFile)) return userFile;
            // With no default configured the result is an empty string, not a path.
            if (string.IsNullOrWhiteSpace(defaultFile)) return "";
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, defaultFile);
        }

        /// <summary>
        /// Returns false when editing is disabled or the dialog is cancelled, and true once the
        /// processed copy has been saved to the user logo path.
        /// </summary>
        public static bool Choose(IWin32Window owner, string dataSubfolder)
        {
            if (!W1703EditionConfig.RightLogoEditable) return false;
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = W500Localization.T("Rechtes Logo auswählen");
                dialog.Filter = "Grafikdateien (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";
                if (dialog.ShowDialog(owner) != DialogResult.OK) return false;

                string target = UserLogoPath(dataSubfolder);
                W1810LogoTransparency.SaveProcessedLogo(dialog.FileName, target, dataSubfolder, "Dashboard-rechtes-Logo");
                return true;
            }
        }

        public static bool Remove(string dataSubfolder)
        {
            if (!W1703EditionConfig.RightLogoEditable) return false;
            string userFile = UserLogoPath(dataSubfolder);
            // Returns true even when no user logo existed, since the default logo then applies
            // either way.
            if (File.Exists(userFile)) File.Delete(userFile);
            return true;
        }
    }

    // ---------------------------------------------------------------
    // Anonyme Nutzungsstatistik
    // Nur Funktionskennung, Zähler und Datum.
    // ---------------------------------------------------------------
    internal static class W1703UsageStatistics
    {
        /// <summary>
        /// Guards PendingFiles and every nested PendingValues dictionary.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Keyed case-insensitively by full CSV path, so each data folder collects its own counts.
        /// </summary>
        private static readonly Dictionary<string, PendingUsageFile> PendingFiles = new Dictionary<string, PendingUsageFile>(StringComparer.OrdinalIgnoreCase);

        private sealed class PendingUsageFile
        {
            public readonly string FilePath;
            /// <summary>
            /// Maps a function id to the count since the last flush and the local timestamp of its
            /// latest record.
            /// </summary>
            public readonly Dictionary<string, Tuple<int, string>> PendingValues = new Dictionary<string, Tuple<int, string>>(StringComparer.OrdinalIgnoreCase);

            public PendingUsageFile(string filePath)
            {
                FilePath = filePath;
            }
        }

        static W1703UsageStatistics()
        {
            // Both exit events call Flush; a second call finds the pending counts already cleared
            // and writes nothing.
            Application.ApplicationExit += delegate { Flush(); };
            AppDomain.CurrentDomain.ProcessExit += delegate { Flush(); };
        }

        public static void Record(string dataSubfolder, string functionId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(functionId)) return;
                string file = Path.Combine(W1703DataSeparation.DataRoot(dataSubfolder), "nutzungsstatistik-anonym.csv");
                lock (SyncRoot)
                {
                    PendingUsageFile pendingFile;
                    if (!PendingFiles.TryGetValue(file, out pendingFile))
                    {
                        pendingFile = new PendingUsageFile(file);
                        PendingFiles[file] = pendingFile;
                    }

                    Tuple<int, string> pendingValue;
                    int pendingCount = pendingFile.PendingValues.TryGetValue(functionId, out pendingValue) ? pendingValue.Item1 + 1 : 1;
                    // Recording one id three times before a flush gives a count of 3 with the time
                    // of the third call.
                    pendingFile.PendingValues[functionId] = Tuple.Create(pendingCount, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            catch
            {
                // Statistik darf niemals den Programmstart oder die Nutzung stören.
            }
        }

        /// <summary>
        /// Errors are swallowed; if one file fails, files later in the loop are skipped for this
        /// call and keep their pending counts.
        /// </summary>
        public static void Flush()
        {
            try
            {
                lock (SyncRoot)
                {
                    foreach (PendingUsageFile pendingFile in PendingFiles.Values)
                    {
                        FlushPendingFile(pendingFile);
                    }
                }
            }
            catch
            {
                // Statistik darf auch beim Beenden keine Ausnahme auslösen.
            }
        }

        private static void FlushPendingFile(PendingUsageFile pendingFile)
        {
            if (pendingFile == null || pendingFile.PendingValues.Count == 0) return;
            var values = ReadValues(pendingFile.FilePath);
            foreach (KeyValuePair<string, Tuple<int, string>> pendingValue in pendingFile.PendingValues)
            {
                Tuple<int, string> storedValue;
                // A stored count of 5 plus 3 pending gives 8, and the pending timestamp replaces
                // the stored one.
                int mergedCount = values.TryGetValue(pendingValue.Key, out storedValue) ? storedValue.Item1 + pendingValue.Value.Item1 : pendingValue.Value.Item1;
                values[pendingValue.Key] = Tuple.Create(mergedCount, pendingValue.Value.Item2);
            }
            WriteValuesAtomically(pendingFile.FilePath, values);
            // Cleared only after a successful write, so a failed write keeps the counts for the
            // next Flush.
            pendingFile.PendingValues.Clear();
        }

        private static Dictionary<string, Tuple<int, string>> ReadValues(string file)
        {
            var values = new Dictionary<string, Tuple<int, string>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(file)) return values;
            foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
            {
                string[] parts = line.Split(';');
                int count;
                // Lines with fewer than three fields or a non-integer count are skipped, and a
                // repeated id keeps its last line.
                if (parts.Length >= 3 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out count)) values[parts[0]] = Tuple.Create(count, parts[2]);
            }
            return values;
        }

        private static void WriteValuesAtomically(string file, Dictionary<string, Tuple<int, string>> values)
        {
            string directory = Path.GetDirectoryName(file);
            Directory.CreateDirectory(directory);
            string temporaryFile = Path.Combine(directory, Path.GetFileName(file) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // Writes one id;count;timestamp line per id, sorted by id.
                File.WriteAllLines(temporaryFile, values.OrderBy(x => x.Key).Select(x => x.Key + ";" + x.Value.Item1.ToString(CultureInfo.InvariantCulture) + ";" + x.Value.Item2).ToArray(), Encoding.UTF8);
                if (File.Exists(file)) File.Replace(temporaryFile, file, null, true);
                else File.Move(temporaryFile, file);
            }
            finally
            {
                // Errors while deleting the temp file are ignored so they cannot hide the write
                // result.
                try { if (File.Exists(temporaryFile)) File.Delete(temporaryFile); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Holds four integer counts, each defaulting to zero until set.
    /// </summary>
    internal sealed class W1713DemoDataResult
    {
        public int Clubs { get; set; }
        public int Members { get; set; }
        public int Competitions { get; set; }
        public int Starts { get; set; }
    }
}
