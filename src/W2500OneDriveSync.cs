/*
 * Turns the application's AppData XML into versioned snapshots of records, checks and merges such
 * snapshots, and writes merged results back into the XML, with per-device state kept in local JSON
 * files. Capture splits each known collection into keyed records whose fields are raw
 * child-element XML, and gives each record a version clock of per-device counters. Merge settles
 * each key by comparing clocks, then by a three-way field merge against a baseline, and reports
 * any remaining disagreements as conflicts. Encode stamps a SHA-256 checksum over a canonical
 * form, and Decode checks structure, keys and that checksum before any snapshot is used.
 * W2500LocalState does all of its file reads and writes under one lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Stateless helpers that build, validate, compare and merge snapshots; every method works on
    /// its arguments plus the fixed tables below.
    /// </summary>
    internal static class W2500SyncCore
    {
        /// <summary>
        /// 64 MiB (67,108,864). It caps JSON length, incoming text bytes, characters per XML
        /// document and written state file size.
        /// </summary>
        internal const int MaximumBytes = 64 * 1024 * 1024;
        /// <summary>
        /// Paired by index with ElementNames, so Collections[i] holds items named ElementNames[i];
        /// for example, "Clubs" holds "string" elements. ApplyToXml also handles collections in
        /// this order.
        /// </summary>
        private static readonly string[] Collections = new[] { "Competitions", "Clubs", "Members", "StartRegistrations", "CustomDisciplines", "Organizations", "Memberships", "ImportLogs", "MobileSessions", "ClubDirectory", "InvitationCampaigns", "Settings" };
        private static readonly string[] ElementNames = new[] { "CompetitionRecord", "string", "MemberRecord", "StartRegistration", "CustomDisciplineRecord", "OrganizationRecord", "MembershipRecord", "ImportLogRecord", "MobileSessionRecord", "ClubDirectoryRecord", "InvitationCampaignRecord", "Settings" };
        /// <summary>
        /// Machine-specific settings: Capture skips them, Decode rejects a Settings record that
        /// carries one, and ApplyToXml leaves them in place.
        /// </summary>
        private static readonly HashSet<string> LocalSettings = new HashSet<string>(new[] { "BackupFolder", "TemplateFolder", "UpdateFolder", "CertificateLeftLogoPath", "CertificateRightLogoPath", "K2DemoDataProvisioned", "SchemaVersion" }, StringComparer.Ordinal);
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 bytes, 64 characters. It serves both as the snapshot
        /// checksum and as the identity of a club name.
        /// </summary>
        internal static string Hash(string text)
        {
            using (SHA256 hash = SHA256.Create()) return string.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(x => x.ToString("x2", CultureInfo.InvariantCulture)));
        }
        /// <summary>
        /// Builds a deterministic string from a snapshot by sorting records, fields and clock
        /// entries ordinally, so list or dictionary order never changes the hash.
        /// </summary>
        internal static string Canonical(W2500Snapshot value)
        {
            var serializer = new JavaScriptSerializer { MaxJsonLength = MaximumBytes, RecursionLimit = 256 };
            var builder = new StringBuilder();
            // Sha256 is left out of this header so the checksum can be stored inside the snapshot
            // it covers.
            builder.Append(serializer.Serialize(new[] { value.Contract, value.Group, value.Device, value.SnapshotId }));
            foreach (var record in value.Records.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                builder.Append(serializer.Serialize(new[] { record.Key, record.Collection, record.Element, record.Deleted ? "1" : "0" }));
                foreach (var field in record.Fields.OrderBy(x => x.Key, StringComparer.Ordinal)) builder.Append(serializer.Serialize(new[] { field.Key, field.Value }));
                // "|" separates fields from the clock and ";" ends a record, so the same values
                // cannot move between the two parts and still give the same string.
                builder.Append("|");
                foreach (var item in record.Clock.OrderBy(x => x.Key, StringComparer.Ordinal)) builder.Append(serializer.Serialize(new[] { item.Key, item.Value.ToString(CultureInfo.InvariantCulture) }));
                builder.Append(";");
            }
            return builder.ToString();
        }
        internal static string Encode(W2500Snapshot value)
        {
            // Sets Sha256 on the passed-in object before serializing it, so the caller's instance
            // carries the checksum afterward.
            value.Sha256 = Hash(Canonical(value));
            return new JavaScriptSerializer { MaxJsonLength = MaximumBytes, RecursionLimit = 256 }.Serialize(value);
        }
        internal static W2500Snapshot Decode(string text, string group)
        {
            // A null text or one over 64 MiB in UTF-8 is rejected before it is deserialized.
            if (text == null || Encoding.UTF8.GetByteCount(text) > MaximumBytes) throw new InvalidDataException("Sync-Größenlimit");
            var value = new JavaScriptSerializer { MaxJsonLength = MaximumBytes, RecursionLimit = 256 }.Deserialize<W2500Snapshot>(text);
            // Device and SnapshotId must be 32-digit hex GUIDs, the group must match the caller's,
            // and at most 100,000 records are accepted.
            if (value == null || value.Contract != "W-ORDNER-SYNC-1" || value.Group != group
                || !Token(value.Device) || !Token(value.SnapshotId) || value.Records == null || value.Records.Count > 100000) throw new InvalidDataException("Sync-Vertrag / Gruppe");
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (var record in value.Records)
            {
                // Keys are 1 to 512 characters and unique. A record needs 1 to 256 clock entries,
                // at most 512 fields, and a collection from the fixed table.
                if (record == null || string.IsNullOrWhiteSpace(record.Key) || record.Key.Length > 512 || !keys.Add(record.Key) || !Collections.Contains(record.Collection)
                    || string.IsNullOrWhiteSpace(record.Element) || record.Fields == null || record.Clock == null || record.Clock.Count == 0 || record.Clock.Count > 256 || record.Fields.Count > 512) throw new InvalidDataException("Sync-Datensatz");
                XmlConvert.VerifyNCName(record.Element);
                // The element name must be the one paired with its collection, so for example a
                // "Members" record must use "MemberRecord".
                if (record.Element != ElementNames[Array.IndexOf(Collections, record.Collection)]) throw new InvalidDataException("Sync-Datensatztyp");
                // A deletion marker carries no fields, matching what Capture produces when a
                // record disappears.
                if (record.Deleted && record.Fields.Count != 0) throw new InvalidDataException("Löschmarkierung");
                // Clock keys are device GUID tokens and counters start at 1; a zero or negative
                // counter is rejected.
                foreach (var item in record.Clock) if (!Token(item.Key) || item.Value <= 0) throw new InvalidDataException("Sync-Revision");
                foreach (var field in record.Fields)
                {
                    // "#text" holds the text of a Clubs "string" item and is not XML, so it skips
                    // the element checks below.
                    if (field.Key == "#text")
                    {
                        if (record.Collection != "Clubs") throw new InvalidDataException("Textdatensatz");
                        continue;
                    }
                    XmlConvert.VerifyNCName(field.Key);
                    if (record.Collection == "Settings" && LocalSettings.Contains(field.Key)) throw new InvalidDataException("Lokale Einstellung im Cloudstand");
                    // Each field value must parse as one element named exactly like its key with
                    // no namespace; malformed XML throws from SafeXml.
                    var xml = SafeXml(field.Value); if (xml.Name.NamespaceName != "" || xml.Name.LocalName != field.Key) throw new InvalidDataException("Sync-Feld");
                }
                if (!record.Deleted)
                {
                    string identity;
                    if (record.Collection == "Settings") identity = "settings";
                    else if (record.Collection == "Clubs")
                    {
                        // A club's identity is the hash of its name, so the key is "Clubs/" plus
                        // 64 hex digits.
                        string name; if (!record.Fields.TryGetValue("#text", out name) || name == null) throw new InvalidDataException("Vereinsname"); identity = Hash(name);
                    }
                    else { string raw; if (!record.Fields.TryGetValue("Id", out raw) && !record.Fields.TryGetValue("DisciplineId", out raw)) throw new InvalidDataException("Datensatzkennung"); identity = SafeXml(raw).Value; }
                    // Example: a Members record whose Id field is "<Id>42</Id>" must have the key
                    // "Members/42". Deleted records skip this check because they have no fields.
                    if (string.IsNullOrWhiteSpace(identity) || record.Key != record.Collection + "/" + identity) throw new InvalidDataException("Datensatzkennung / Schlüssel");
                }
            }
            // The checksum is recomputed over the content only after every structural check has
            // passed; a missing or different value rejects the whole snapshot.
            if (string.IsNullOrEmpty(value.Sha256) || value.Sha256 != Hash(Canonical(value))) throw new InvalidDataException("Sync-Prüfsumme");
            return value;
        }
        /// <summary>
        /// Accepts only the "N" GUID form: 32 hex digits with no hyphens or braces.
        /// </summary>
        private static bool Token(string value) { Guid parsed; return Guid.TryParseExact(value, "N", out parsed); }
        /// <summary>
        /// Parses one XML element with DTDs prohibited and no resolver, so a DOCTYPE throws instead
        /// of being processed.
        /// </summary>
        internal static XElement SafeXml(string text)
        {
            using (var reader = new StringReader(text)) { var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumBytes }; using (var xml = XmlReader.Create(reader, settings)) return XElement.Load(xml); }
        }
        /// <summary>
        /// Field and clock dictionaries are new instances, so changing the copy leaves the source
        /// record untouched.
        /// </summary>
        internal static W2500Record Copy(W2500Record r) { return new W2500Record { Key = r.Key, Collection = r.Collection, Element = r.Element, Deleted = r.Deleted, Fields = new Dictionary<string, string>(r.Fields), Clock = new Dictionary<string, long>(r.Clock) }; }
        /// <summary>
        /// Compares two version clocks, treating a missing device as 0. It returns 1 if a is ahead,
        /// -1 if b is ahead, 0 if equal, and 2 if each is ahead somewhere. Example: {A:2} against
        /// {B:1} gives A 2&gt;0 and B 0&lt;1, so 2 (concurrent).
        /// </summary>
        internal static int Compare(Dictionary<string, long> a, Dictionary<string, long> b)
        {
            bool greater = false, lower = false;
            foreach (var key in a.Keys.Union(b.Keys)) { long av, bv; a.TryGetValue(key, out av); b.TryGetValue(key, out bv); greater |= av > bv; lower |= av < bv; }
            return greater && lower ? 2 : greater ? 1 : lower ? -1 : 0;
        }
        /// <summary>
        /// Raises each of a's counters to the maximum of both clocks, mutating a.
        /// </summary>
        internal static void Join(Dictionary<string, long> a, Dictionary<string, long> b) { foreach (var item in b) { long current; a.TryGetValue(item.Key, out current); a[item.Key] = Math.Max(current, item.Value); } }
        /// <summary>
        /// Compares content only; key and clock are ignored.
        /// </summary>
        private static bool Equal(W2500Record a, W2500Record b) { return a.Deleted == b.Deleted && a.Collection == b.Collection && a.Element == b.Element && a.Fields.Count == b.Fields.Count && a.Fields.All(x => b.Fields.ContainsKey(x.Key) && b.Fields[x.Key] == x.Value); }
        /// <summary>
        /// Bumps this device's counter, starting at 1 if it is absent; checked arithmetic throws at
        /// long.MaxValue.
        /// </summary>
        private static void Advance(W2500Record r, string device) { long current; r.Clock.TryGetValue(device, out current); r.Clock[device] = checked(current + 1); }
        /// <summary>
        /// Snapshots the current XML against the previously tracked snapshot so that only changed,
        /// new or removed records advance this device's counter.
        /// </summary>
        internal static W2500Snapshot Capture(string xml, W2500Snapshot previous, string group, string device)
        {
            var source = SafeXml(xml); if (source.Name.LocalName != "AppData") throw new InvalidDataException("W-Datenvertrag");
            var next = new W2500Snapshot { Group = group, Device = device, SnapshotId = Guid.NewGuid().ToString("N") };
            // Previous records indexed by key; a null previous snapshot means every item counts as
            // new.
            var old = previous == null ? new Dictionary<string, W2500Record>() : previous.Records.ToDictionary(x => x.Key);
            var present = new HashSet<string>();
            foreach (var collectionElement in source.Elements().Where(x => Collections.Contains(x.Name.LocalName)))
            {
                bool settings = collectionElement.Name.LocalName == "Settings";
                // Settings becomes one record whose fields are its child elements; other
                // collections yield one record per child item.
                IEnumerable<XElement> items = settings ? new[] { collectionElement } : collectionElement.Elements();
                foreach (var item in items)
                {
                    // Identity rule mirrors Decode: "settings", a hash of the text for "string"
                    // items, or the Id or DisciplineId child.
                    string identity = settings ? "settings" : item.Name.LocalName == "string" ? Hash(item.Value) : (string)item.Element("Id") ?? (string)item.Element("DisciplineId");
                    if (string.IsNullOrWhiteSpace(identity)) throw new InvalidDataException("Stabile Datensatzkennung fehlt: " + collectionElement.Name.LocalName);
                    var key = collectionElement.Name.LocalName + "/" + identity; if (!present.Add(key)) throw new InvalidDataException("Doppelte Datensatzkennung: " + key);
                    var record = new W2500Record { Key = key, Collection = collectionElement.Name.LocalName, Element = item.Name.LocalName };
                    // Fields keep each child's exact unformatted XML, so formatting differences
                    // never count as changes.
                    if (item.Name.LocalName == "string") record.Fields["#text"] = item.Value; else foreach (var field in item.Elements().Where(x => !settings || !LocalSettings.Contains(x.Name.LocalName))) record.Fields.Add(field.Name.LocalName, field.ToString(SaveOptions.DisableFormatting));
                    W2500Record previousRecord;
                    // An existing record keeps its old clock and advances only if its content
                    // differs, so an unchanged record keeps the same version.
                    if (old.TryGetValue(key, out previousRecord)) { record.Clock = new Dictionary<string, long>(previousRecord.Clock); if (!Equal(previousRecord, record)) Advance(record, device); }
                    else Advance(record, device);
                    next.Records.Add(record);
                }
            }
            // Previous keys absent from the XML become deletion markers. Markers already deleted
            // are carried forward unchanged, so they stay in tracked state.
            foreach (var removed in old.Values.Where(x => !present.Contains(x.Key)))
            {
                var copy = Copy(removed); if (!copy.Deleted) { copy.Deleted = true; copy.Fields.Clear(); Advance(copy, device); } next.Records.Add(copy);
            }
            return next;
        }
        /// <summary>
        /// Combines local and remote snapshots key by key, using the baseline (the last agreed
        /// state, or null) to tell one-sided edits from real conflicts. Unresolved differences are
        /// added to conflicts, and chooseRemote picks remote per conflict; when chooseRemote is
        /// null, local wins.
        /// </summary>
        internal static W2500Snapshot Merge(W2500Snapshot local, W2500Snapshot remote, W2500Snapshot baseline, Func<W2500Conflict, bool> chooseRemote, List<W2500Conflict> conflicts)
        {
            if (local.Group != remote.Group) throw new InvalidDataException("Sync-Gruppe");
            var next = new W2500Snapshot { Group = local.Group, Device = local.Device, SnapshotId = Guid.NewGuid().ToString("N") };
            var l = local.Records.ToDictionary(x => x.Key); var r = remote.Records.ToDictionary(x => x.Key); var b = baseline == null ? new Dictionary<string, W2500Record>() : baseline.Records.ToDictionary(x => x.Key);
            // Ordinal key order makes the merged record order and conflict order deterministic.
            foreach (var key in l.Keys.Union(r.Keys).OrderBy(x => x, StringComparer.Ordinal))
            {
                W2500Record lr, rr, br; l.TryGetValue(key, out lr); r.TryGetValue(key, out rr); b.TryGetValue(key, out br);
                // A key present on only one side is copied from that side unchanged.
                if (lr == null || rr == null) { next.Records.Add(Copy(lr ?? rr)); continue; }
                // When one clock strictly dominates, that side is newer and is taken without
                // looking at content.
                int cmp = Compare(lr.Clock, rr.Clock); if (cmp == 1 || cmp == -1) { next.Records.Add(Copy(cmp == 1 ? lr : rr)); continue; }
                // Equal or concurrent clocks with identical content need no decision; only the
                // clocks are combined.
                if (Equal(lr, rr)) { var same = Copy(lr); Join(same.Clock, rr.Clock); next.Records.Add(same); continue; }
                // baseSingle is true when both clocks equal or descend from the baseline clock, so
                // the baseline is a common ancestor and field values can be compared against it.
                var output = Copy(lr); bool baseSingle = br != null && Compare(lr.Clock, br.Clock) != -1 && Compare(lr.Clock, br.Clock) != 2 && Compare(rr.Clock, br.Clock) != -1 && Compare(rr.Clock, br.Clock) != 2;
                // A difference in deletion state, collection or element type cannot be merged per
                // field and becomes a single whole-record conflict.
                if (lr.Deleted != rr.Deleted || lr.Collection != rr.Collection || lr.Element != rr.Element)
                {
                    // A side's content is shown as its field values joined by newlines, or as
                    // "Gelöscht" if deleted.
                    var conflict = new W2500Conflict { RecordKey = key, Field = "Löschung / Datensatz", Local = lr.Deleted ? "Gelöscht" : string.Join("\n", lr.Fields.Values), Remote = rr.Deleted ? "Gelöscht" : string.Join("\n", rr.Fields.Values) };
                    conflicts.Add(conflict); if (chooseRemote != null && chooseRemote(conflict)) output = Copy(rr);
                }
                else if (!lr.Deleted)
                {
                    foreach (var field in lr.Fields.Keys.Union(rr.Fields.Keys).OrderBy(x => x, StringComparer.Ordinal))
                    {
                        string lv, rv, bv = null; lr.Fields.TryGetValue(field, out lv); rr.Fields.TryGetValue(field, out rv); if (br != null) br.Fields.TryGetValue(field, out bv);
                        string final = lv;
                        // Three-way rule: if base is "a", local "a" and remote "b", local is
                        // unchanged, so remote "b" wins. If both sides changed, the field becomes
                        // a conflict.
                        if (lv == rv) final = lv; else if (baseSingle && !br.Deleted && lv == bv) final = rv; else if (baseSingle && !br.Deleted && rv == bv) final = lv;
                        else { var conflict = new W2500Conflict { RecordKey = key, Field = field, Local = lv, Remote = rv }; conflicts.Add(conflict); if (chooseRemote != null && chooseRemote(conflict)) final = rv; }
                        // A null result means the field exists on neither chosen side and is
                        // removed from the output.
                        if (final == null) output.Fields.Remove(field); else output.Fields[field] = final;
                    }
                }
                // Joining both clocks and advancing the local device makes the result dominate
                // both inputs. Example: {A:2,B:1} and {A:1,B:2} on device A give {A:3,B:2}.
                Join(output.Clock, lr.Clock); Join(output.Clock, rr.Clock); Advance(output, local.Device); next.Records.Add(output);
            }
            return next;
        }
        /// <summary>
        /// Writes the live records of a merged snapshot into the current XML and returns it
        /// unformatted; elements outside the known collections are kept.
        /// </summary>
        internal static string ApplyToXml(string currentXml, W2500Snapshot merged)
        {
            var root = SafeXml(currentXml);
            foreach (var collection in Collections)
            {
                // Missing containers are created and appended at the end of the root.
                var container = root.Element(collection); if (container == null) { container = new XElement(collection); root.Add(container); }
                if (collection == "Settings")
                {
                    // Keys are unique and Settings always uses "Settings/settings", so at most one
                    // live record matches.
                    var source = merged.Records.SingleOrDefault(x => x.Collection == collection && !x.Deleted);
                    if (source != null)
                    {
                        // Drops shared settings that the merged record no longer has, while
                        // machine-local settings stay in place.
                        foreach (var extra in container.Elements().Where(x => !LocalSettings.Contains(x.Name.LocalName) && !source.Fields.ContainsKey(x.Name.LocalName)).ToList()) extra.Remove();
                        // Each field replaces its same-named element; replaced elements go to the
                        // end of the container.
                        foreach (var field in source.Fields) { var old = container.Element(field.Key); if (old != null) old.Remove(); container.Add(SafeXml(field.Value)); }
                    }
                }
                else
                {
                    // Other collections are rebuilt from scratch, so anything not live in the
                    // merged snapshot disappears, in key order.
                    container.RemoveNodes();
                    foreach (var record in merged.Records.Where(x => x.Collection == collection && !x.Deleted).OrderBy(x => x.Key, StringComparer.Ordinal))
                    { var item = new XElement(record.Element); foreach (var field in record.Fields) { if (field.Key == "#text") item.Value = field.Value; else item.Add(SafeXml(field.Value)); } container.Add(item); }
                }
            }
            return root.ToString(SaveOptions.DisableFormatting);
        }
    }

    /// <summary>
    /// Per-installation options stored as JSON. The password is kept only in its protected form.
    /// </summary>
    public sealed class W2500Settings
    {
        public bool SyncEnabled { get; set; }
        public bool BackupEnabled { get; set; }
        public string Folder { get; set; } = "";
        public string Username { get; set; } = "";
        public string ProtectedPassword { get; set; } = "";
        /// <summary>
        /// A new instance gets a random device token; LoadSettings saves the first one so it stays
        /// fixed afterward.
        /// </summary>
        public string Device { get; set; } = Guid.NewGuid().ToString("N");
        public string Group { get; set; } = "W";
    }
    internal static class W2500LocalState
    {
        /// <summary>
        /// One lock for all state files. Monitor locks are reentrant, so LoadSettings and Track can
        /// call other locked members.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// State folder "OneDrive-Zustand" under the directory returned by
        /// W1703DataSeparation.DataRoot.
        /// </summary>
        internal static string Root { get { return Path.Combine(W1703DataSeparation.DataRoot(W1703EditionConfig.DataSubfolder), "OneDrive-Zustand"); } }
        private static string PathFor(string name) { return Path.Combine(Root, name); }
        internal static W2500Settings LoadSettings()
        {
            lock (Gate)
            {
                // With no file yet, defaults are written at once, so the random device token is
                // kept from the first call on.
                string path = PathFor("settings.json"); if (!File.Exists(path)) { var empty = new W2500Settings(); SaveSettings(empty); return empty; }
                var value = new JavaScriptSerializer().Deserialize<W2500Settings>(File.ReadAllText(path, Encoding.UTF8));
                // Unreadable or invalid settings throw instead of being replaced, so the existing
                // state files are not overwritten by defaults.
                Guid parsed; if (value == null || !Guid.TryParseExact(value.Device, "N", out parsed) || string.IsNullOrWhiteSpace(value.Group)) throw new InvalidDataException("OneDrive-Einstellungen beschädigt; bestehender Abgleichstand bleibt erhalten."); return value;
            }
        }
        internal static void SaveSettings(W2500Settings value) { lock (Gate) Atomic(PathFor("settings.json"), new JavaScriptSerializer().Serialize(value)); }
        internal static string ProtectPassword(string password)
        {
            // Empty passwords are stored as "". Protection needs Windows DPAPI with the current
            // user's scope, so only that user profile can read the value back.
            if (string.IsNullOrEmpty(password)) return ""; if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("Kennwortspeicherung benötigt Windows-DPAPI.");
            // The fixed entropy bytes must match those used in Password or decryption fails; the
            // temporary plaintext byte array is zeroed afterward.
            var bytes = Encoding.UTF8.GetBytes(password); try { return Convert.ToBase64String(ProtectedData.Protect(bytes, Encoding.UTF8.GetBytes("Fenridor-W-OneDrive-1"), DataProtectionScope.CurrentUser)); } finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        internal static string Password(W2500Settings value)
        {
            if (string.IsNullOrEmpty(value.ProtectedPassword)) return ""; if (Environment.OSVersion.Platform != PlatformID.Win32NT) throw new PlatformNotSupportedException("Windows-DPAPI");
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(value.ProtectedPassword), Encoding.UTF8.GetBytes("Fenridor-W-OneDrive-1"), DataProtectionScope.CurrentUser); try { return Encoding.UTF8.GetString(bytes); } finally { Array.Clear(bytes, 0, bytes.Length); }
        }
        /// <summary>
        /// A missing file returns null, which Capture and Merge treat as "no previous snapshot"; an
        /// existing file must pass Decode for the configured group.
        /// </summary>
        internal static W2500Snapshot Read(string name, W2500Settings settings) { lock (Gate) { string path = PathFor(name); return File.Exists(path) ? W2500SyncCore.Decode(File.ReadAllText(path, Encoding.UTF8), settings.Group) : null; } }
        internal static void Write(string name, W2500Snapshot value) { lock (Gate) Atomic(PathFor(name), W2500SyncCore.Encode(value)); }
        internal static W2500Snapshot Track(string xml, W2500Settings settings)
        {
            lock (Gate)
            {
                // Read, capture and write happen under one lock so two captures cannot both build
                // on the same previous snapshot.
                var tracked = W2500SyncCore.Capture(xml, Read("tracked.json", settings), settings.Group, settings.Device); Write("tracked.json", tracked); return tracked;
            }
        }
        /// <summary>
        /// Writes the content to a unique temporary file, flushes it to disk, reads it back to
        /// verify, then swaps it in, keeping the prior file as ".bak".
        /// </summary>
        internal static void Atomic(string path, string value)
        {
            if (Encoding.UTF8.GetByteCount(value) > W2500SyncCore.MaximumBytes) throw new InvalidDataException("OneDrive-Zustandsgrößenlimit");
            // The GUID suffix gives a unique temporary name, and CreateNew fails rather than
            // overwriting an existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(path)); string temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                // Writes UTF-8 without a byte-order mark; Flush(true) forces the data to disk
                // before the swap.
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var bytes = new UTF8Encoding(false).GetBytes(value); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                if (File.ReadAllText(temp, Encoding.UTF8) != value) throw new IOException("Zustands-Rückleseprüfung");
                // File.Replace needs an existing target, so a first write uses Move instead. In
                // every case the finally block deletes the temporary file if it is left behind.
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true); else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
