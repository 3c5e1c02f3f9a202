/*
 * Keeps two XML files in the data directory, the exchange settings and the exchange store, and
 * reads and writes starter and catalog packages. Settings and store are read through
 * ReadWithBackup, which falls back to the ".bak" copy, and are normalized after loading and before
 * saving; their writes go through WriteReplacing. A starter package is serialized with an empty
 * checksum, hashed, given the hash, written and read back. ReadPackage undoes this by putting the
 * empty element back before it hashes the text again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Files of the 2.2 starter-list exchange. The settings and the exchange store live in the
    /// data directory and are replaced through a ".tmp" file, keeping the previous one as ".bak".
    /// Packages (.wsx, .wcat) are XML files that carry a SHA-256 checksum of their own text,
    /// taken with the checksum element left empty.
    /// </summary>
    internal static class W1800Storage
    {
        private const string SettingsFileName = "w1800-starterexchange-settings.xml";
        private const string StoreFileName = "w1800-starterexchange-store.xml";
        /// <summary>
        /// Sixty-four hex digits is the length of a SHA-256 hash in hex. Upper case is accepted
        /// here, which is why ReadPackage compares against the lower-case Sha256 output while
        /// ignoring case.
        /// </summary>
        private static readonly Regex ChecksumElement = new Regex("<Checksum>([0-9a-fA-F]{64})</Checksum>");
        /// <summary>
        /// On save and on load, the hash is taken over text that holds this element in place of the
        /// hash.
        /// </summary>
        private const string EmptyChecksumElement = "<Checksum />";

        /// <summary>
        /// A missing file gives default settings, which are saved at once so that the random local
        /// club id stays the same from now on.
        /// </summary>
        internal static W1800FeatureSettings LoadSettings(string dataDirectory)
        {
            string path = Path.Combine(dataDirectory, SettingsFileName);
            if (!File.Exists(path))
            {
                W1800FeatureSettings defaults = new W1800FeatureSettings();
                SaveSettings(dataDirectory, defaults);
                return defaults;
            }
            W1800FeatureSettings settings = ReadWithBackup<W1800FeatureSettings>(path);
            settings.Normalize();
            return settings;
        }

        internal static void SaveSettings(string dataDirectory, W1800FeatureSettings settings)
        {
            // A null argument saves a fresh default object. Because the object is normalized in
            // place, the caller's instance matches what is written.
            if (settings == null) settings = new W1800FeatureSettings();
            settings.Normalize();
            WriteReplacing(Path.Combine(dataDirectory, SettingsFileName), Serialize(settings));
        }

        /// <summary>
        /// A missing file gives an empty store; nothing is written until it is saved.
        /// </summary>
        internal static W1800ExchangeStoreData LoadExchangeStore(string dataDirectory)
        {
            string path = Path.Combine(dataDirectory, StoreFileName);
            W1800ExchangeStoreData store = File.Exists(path) ? ReadWithBackup<W1800ExchangeStoreData>(path) : new W1800ExchangeStoreData();
            store.Normalize();
            return store;
        }

        internal static void SaveExchangeStore(string dataDirectory, W1800ExchangeStoreData store)
        {
            if (store == null) store = new W1800ExchangeStoreData();
            store.Normalize();
            WriteReplacing(Path.Combine(dataDirectory, StoreFileName), Serialize(store));
        }

        /// <summary>
        /// Writes the package to the file at path, or, when path is a folder, to a file named
        /// after the package in its "Starteraustausch" subfolder. package.Filename and
        /// package.Checksum are set, and the written file is read back and checked.
        /// </summary>
        internal static void SaveStarterPackage(string path, W1800StarterPackage package)
        {
            if (package == null) throw new ArgumentNullException("package");
            // A path naming an existing folder gets a generated file name; any other path is taken
            // as the file itself.
            if (Directory.Exists(path))
            {
                // The comparison is ordinal and case-sensitive. For example, competition "Kreis
                // Pokal", guest club "SV Nord" and revision 3 give
                // "W-Meldung-Kreis-Pokal-SV-Nord-R3.wsx", and any other type gives
                // "W-Einladung-Kreis-Pokal-R3.wsx".
                bool submission = package.PackageType == "Submission";
                path = Path.Combine(path, "Starteraustausch", "W-" + (submission ? "Meldung-" : "Einladung-") + FilePart(package.CompetitionName) +
                    (submission ? "-" + FilePart(package.GuestClubName) : "") + "-R" + package.Revision + ".wsx");
            }
            // The path is made absolute so that Filename holds the full path and GetDirectoryName
            // below finds a folder even for a bare file name.
            path = Path.GetFullPath(path);
            package.Filename = path;
            package.ChecksumAlgorithm = "SHA-256";
            package.Checksum = "";
            // Checksum is emptied before serializing, so the hashed text carries the empty element
            // that ReadPackage puts back before it recomputes the hash.
            string text = Encoding.UTF8.GetString(Serialize(package));
            package.Checksum = Sha256(text);
            // Only the text changes here, so the stored hash covers the text with the element
            // empty, not the final file.
            text = text.Replace(EmptyChecksumElement, "<Checksum>" + package.Checksum + "</Checksum>");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The package goes to ".tmp" first, so a failed write leaves an earlier package in
            // place; unlike WriteReplacing, no ".bak" copy is kept.
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, Encoding.UTF8.GetBytes(text));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
            // The read-back result is discarded and only serves as a check, so a format or
            // checksum problem throws after the file is already on disk.
            LoadStarterPackage(path);
        }

        /// <summary>
        /// Reads a starter package and refuses a file of another format or with a wrong checksum.
        /// Filename is set to the path read.
        /// </summary>
        internal static W1800StarterPackage LoadStarterPackage(string path)
        {
            W1800StarterPackage package = ReadPackage<W1800StarterPackage>(path, true);
            // The expected format is whatever a new instance starts with, so writer and reader
            // share the constructor default.
            if (package.Format != new W1800StarterPackage().Format) throw new InvalidDataException("Die Datei ist kein W-Starteraustauschpaket.");
            // Lists missing from the file may come back null; they are set to empty so callers can
            // enumerate them without null checks.
            if (package.AllowedDisciplines == null) package.AllowedDisciplines = new List<string>();
            if (package.AllowedClasses == null) package.AllowedClasses = new List<string>();
            if (package.AllowedStarts == null) package.AllowedStarts = new List<string>();
            if (package.Entries == null) package.Entries = new List<W1800StarterEntry>();
            if (package.GuestClubReservations == null) package.GuestClubReservations = new List<W1800GuestReservation>();
            if (package.ClassStartOfferings == null) package.ClassStartOfferings = new List<W1800ClassStartOffering>();
            package.Filename = Path.GetFullPath(path);
            return package;
        }

        /// <summary>
        /// Reads a catalog contribution. Its checksum is checked when the file carries one.
        /// </summary>
        internal static W1800CatalogPackage LoadCatalogPackage(string path)
        {
            // Passing false lets a catalog file without a checksum element load, while a checksum
            // that is present but wrong still throws.
            W1800CatalogPackage package = ReadPackage<W1800CatalogPackage>(path, false);
            if (package.Format != new W1800CatalogPackage().Format) throw new InvalidDataException("Die Datei ist keine Katalogergänzung.");
            if (package.Disciplines == null) package.Disciplines = new List<W1800CatalogDiscipline>();
            if (package.Organizations == null) package.Organizations = new List<W1800CatalogOrganization>();
            return package;
        }

        private static T ReadPackage<T>(string path, bool checksumRequired) where T : class
        {
            // The hash covers the exact text, so any change, even to whitespace or indentation,
            // makes the check fail.
            string text = File.ReadAllText(path, Encoding.UTF8);
            Match match = ChecksumElement.Match(text);
            if (!match.Success && checksumRequired) throw new InvalidDataException("Das Paket trägt keine SHA-256-Prüfsumme.");
            // Only the first matching element is considered; it is swapped back to the empty form
            // before hashing, the same way SaveStarterPackage hashed it.
            if (match.Success && !string.Equals(match.Groups[1].Value, Sha256(text.Replace(match.Value, EmptyChecksumElement)), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Die SHA-256-Prüfsumme stimmt nicht. Die Datei wurde verändert oder ist beschädigt.");
            // The object is deserialized from the same text that was checked, not read from disk
            // again.
            using (StringReader reader = new StringReader(text))
                return Deserialize<T>(reader, path);
        }

        /// <summary>
        /// The backup is only read, never copied back, so the main file stays on disk as it is.
        /// Without a backup the first error is rethrown unchanged; when both reads fail, the
        /// backup's error becomes the inner exception.
        /// </summary>
        private static T ReadWithBackup<T>(string path) where T : class
        {
            try { using (StreamReader reader = new StreamReader(path, Encoding.UTF8)) return Deserialize<T>(reader, path); }
            catch (Exception first)
            {
                string backup = path + ".bak";
                if (!File.Exists(backup)) throw;
                try { using (StreamReader reader = new StreamReader(backup, Encoding.UTF8)) return Deserialize<T>(reader, backup); }
                catch (Exception second) { throw new InvalidDataException("Datei und Sicherheitskopie sind nicht lesbar: " + first.Message + " | " + second.Message, second); }
            }
        }

        private static T Deserialize<T>(TextReader text, string path) where T : class
        {
            // DTDs are refused and no resolver is set, so a file with a document type declaration
            // throws and nothing outside the file is loaded.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(text, settings))
            {
                // A null result is turned into an exception, so callers never receive null.
                T value = new XmlSerializer(typeof(T)).Deserialize(reader) as T;
                if (value == null) throw new InvalidDataException("Die Datei ist leer: " + path);
                return value;
            }
        }

        private static byte[] Serialize<T>(T value)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(memory, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true }))
                    new XmlSerializer(typeof(T)).Serialize(writer, value);
                // The writer's using block has ended here, so its buffered output is flushed into
                // memory before ToArray copies it.
                return memory.ToArray();
            }
        }

        private static void WriteReplacing(string path, byte[] content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, content);
            // File.Replace needs an existing target and turns the old file into ".bak", which
            // ReadWithBackup falls back to. The very first save only moves the temp file, so no
            // ".bak" exists yet; the last argument, true, ignores metadata merge errors.
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true);
            else File.Move(temp, path);
        }

        /// <summary>
        /// The result is lower-case hex without dashes, 64 characters long, taken over the UTF-8
        /// bytes of the text.
        /// </summary>
        private static string Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        private static string FilePart(string text)
        {
            // A blank text becomes "Wettkampf", and this also holds for a blank guest club name.
            // Characters invalid in file names become '-', and so do spaces, so "Kreis Pokal"
            // becomes "Kreis-Pokal".
            string value = string.IsNullOrWhiteSpace(text) ? "Wettkampf" : text.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '-');
            return value.Replace(' ', '-');
        }
    }
}
