/*
 * Reads a semicolon-separated club list, matches each record against the club directory of a deep
 * copy of the application data, and turns each record into a row with a replacement record, field
 * differences, a status and a default decision. After the caller has decided every unlocked row,
 * BuildCandidate applies the chosen rows to a fresh copy, keeps organizations in step, validates
 * the result and appends an import log. SHA-256 fingerprints of the XML-serialized data let
 * callers detect changes made since the plan was created, and ApplyClubSections copies the four
 * club-related lists into a destination. The expected order is Read or Create, then decisions,
 * then BuildCandidate, then ApplyClubSections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Field holds the CSV header, or "Organization." plus a property name in previews; Before and
    /// After are strings produced by Display.
    /// </summary>
    internal sealed class W2510ClubDifference { internal string Field, Before, After; }
    internal sealed class W2510ClubImportRow
    {
        /// <summary>
        /// Number is the record index counting the header as 1, so a quoted field spanning lines
        /// still counts as one record. Identity is "new:" plus the upper-cased name, or "id:" plus
        /// the matched Id.
        /// </summary>
        internal int Number; internal string Name, TargetId, Identity, Status;
        internal bool IsNew, Locked, Duplicate;
        /// <summary>
        /// A copy of the matched record, or a new record, with the non-empty CSV cells written over
        /// it.
        /// </summary>
        internal ClubDirectoryRecord Replacement;
        internal W2510ClubDecision Decision;
        internal readonly List<W2510ClubDifference> Differences = new List<W2510ClubDifference>();
    }
    internal sealed class W2510ClubImportPlan
    {
        /// <summary>
        /// Deep copy taken at construction; matching, previews and candidates all start from it, so
        /// later edits to the caller's data do not leak in.
        /// </summary>
        private readonly AppData original;
        internal readonly string OriginalFingerprint, SourceFile;
        internal readonly List<W2510ClubImportRow> Rows;
        /// <summary>
        /// Captured once so every applied record gets the same ModifiedAt.
        /// </summary>
        private readonly DateTime importTime;
        private W2510ClubImportPlan(AppData source, string file)
        {
            if (source == null) throw new ArgumentNullException("source");
            original = Clone(source); OriginalFingerprint = Fingerprint(source); SourceFile = file ?? ""; Rows = new List<W2510ClubImportRow>(); importTime = DateTime.Now;
        }
        internal static W2510ClubImportPlan Read(AppData source, string path)
        {
            // The strict UTF-8 decoder throws on invalid byte sequences instead of substituting
            // characters.
            return Create(source, File.ReadAllText(path, new UTF8Encoding(false, true)), path);
        }
        internal static W2510ClubImportPlan Create(AppData source, string csv, string sourceFile)
        {
            W2510ClubImportPlan plan = new W2510ClubImportPlan(source, sourceFile);
            List<List<string>> raw = ParseCsv(csv);
            // A header plus at least one record is required; "header\n" parses to a single record
            // and fails here.
            if (raw.Count < 2) throw Error("NoRows");
            Dictionary<string,int> columns = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            // Headers are trimmed, stripped of a byte order mark and compared case-insensitively,
            // so "PLZ" and "plz" count as a duplicate and throw.
            for (int i = 0; i < raw[0].Count; i++) { string key = (raw[0][i] ?? "").Trim().TrimStart('\uFEFF'); if (key.Length == 0 || columns.ContainsKey(key)) throw Error("Headers"); columns.Add(key, i); }
            if (!columns.ContainsKey("Vereinsname")) throw Error("NameColumn");
            for (int r = 1; r < raw.Count; r++)
            {
                // Blank records are skipped. Short records are allowed because Value returns ""
                // for missing cells, but extra cells throw.
                List<string> values = raw[r]; if (values.All(x => string.IsNullOrWhiteSpace(x))) continue;
                if (values.Count > raw[0].Count) throw Error("Columns", r + 1);
                string name = Value(values, columns, "Vereinsname"); if (string.IsNullOrWhiteSpace(name)) throw Error("Name", r + 1);
                string code = Value(values, columns, "Vereinskennung"), postal = Value(values, columns, "PLZ"), city = Value(values, columns, "Ort"); DateTime date;
                // Validating the date here guarantees that the TryDate call in the property loop
                // below succeeds.
                string dateText = Value(values, columns, "Kontakt_geprueft_am"); if (dateText.Length > 0 && !TryDate(dateText, out date)) throw Error("Date", r + 1);
                // A directory entry matches on the same Vereinskennung, or on the same name with
                // PLZ and Ort compared only when given. A record with just the name "X" therefore
                // matches every entry named "X", and two such entries raise Ambiguous.
                List<ClubDirectoryRecord> matches = plan.original.ClubDirectory.Where(x => x != null && ((!string.IsNullOrWhiteSpace(code) && Eq(x.OrganizationCode, code)) || (Eq(x.Name, name) && (postal.Length == 0 || Eq(x.PostalCode, postal)) && (city.Length == 0 || Eq(x.City, city))))).ToList();
                if (matches.Count > 1) throw Error("Ambiguous", r + 1);
                ClubDirectoryRecord match = matches.SingleOrDefault();
                // The row is locked if either the CSV name or the matched name is a fixed
                // personalized organization.
                W2510ClubImportRow row = new W2510ClubImportRow { Number = r + 1, Name = name, TargetId = match == null ? "" : match.Id, IsNew = match == null, Locked = W3DataTools.IsFixedPersonalizedOrganization(name) || (match != null && W3DataTools.IsFixedPersonalizedOrganization(match.Name)), Decision = W2510ClubDecision.Unresolved }; if (match != null && string.IsNullOrWhiteSpace(match.Id)) throw Error("Identity", r+1);
                row.Replacement = match == null ? new ClubDirectoryRecord() : CloneRecord(match);
                // Columns[i] maps to Properties[i]. Empty cells are skipped so existing values
                // stay, dates keep only the date part, and organization codes go through
                // AssignedOrganizationCode. A difference is recorded and written only when the
                // value really changes.
                for (int i = 0; i < Columns.Length; i++) { string value = Value(values, columns, Columns[i]); if (value.Length == 0) continue; PropertyInfo property = typeof(ClubDirectoryRecord).GetProperty(Properties[i]); object converted = value; if (Properties[i] == "LastContactCheck") { DateTime parsed; TryDate(value, out parsed); converted = parsed.Date; } if (Properties[i] == "OrganizationCode") converted = W3DataTools.AssignedOrganizationCode(name, value); object before = property.GetValue(row.Replacement, null); if (!object.Equals(before, converted)) { row.Differences.Add(new W2510ClubDifference { Field = Columns[i], Before = Display(before), After = Display(converted) }); property.SetValue(row.Replacement, converted, null); } }
                // New records get an assigned code even when the CSV left Vereinskennung empty.
                if (row.IsNew) row.Replacement.OrganizationCode = W3DataTools.AssignedOrganizationCode(name, row.Replacement.OrganizationCode);
                row.Identity = row.IsNew ? "new:" + name.ToUpperInvariant() : "id:" + row.TargetId;
                row.Status = row.Locked ? "Protected" : row.IsNew ? "New" : row.Differences.Count == 0 ? "Identical" : "Conflict";
                // Locked or unchanged rows default to Keep, new rows to Apply, and changed
                // existing rows stay Unresolved until the user decides.
                row.Decision = row.Locked ? W2510ClubDecision.Keep : row.Differences.Count == 0 ? W2510ClubDecision.Keep : row.IsNew ? W2510ClubDecision.Apply : W2510ClubDecision.Unresolved;
                plan.Rows.Add(row);
            }
            if (plan.Rows.Count == 0) throw Error("NoRows");
            // Two records with the same identity (the same target Id, or the same new name
            // ignoring case) are all flagged, and unlocked ones are reset to Unresolved.
            foreach (IGrouping<string, W2510ClubImportRow> duplicate in plan.Rows.GroupBy(x => x.Identity, StringComparer.OrdinalIgnoreCase))
                if (duplicate.Count() > 1) foreach (W2510ClubImportRow row in duplicate) { row.Duplicate = true; if (!row.Locked) { row.Status = "Duplicate"; row.Decision = W2510ClubDecision.Unresolved; } }
            // The same flagging applies when two replacements end up with the same organization
            // code.
            foreach (IGrouping<string, W2510ClubImportRow> duplicateCode in plan.Rows.Where(x => !string.IsNullOrWhiteSpace(x.Replacement.OrganizationCode)).GroupBy(x => x.Replacement.OrganizationCode, StringComparer.OrdinalIgnoreCase))
                if (duplicateCode.Count() > 1) foreach (W2510ClubImportRow row in duplicateCode) { row.Duplicate = true; if (!row.Locked) { row.Status = "Duplicate"; row.Decision = W2510ClubDecision.Unresolved; } }
            return plan;
        }
        /// <summary>
        /// Throws if the given data serializes differently in any part from the data the plan was
        /// built on.
        /// </summary>
        internal void VerifyFingerprint(AppData current) { if (!string.Equals(OriginalFingerprint, Fingerprint(current), StringComparison.Ordinal)) throw Error("Changed"); }
        /// <summary>
        /// Compares only Clubs, ClubDirectory and Organizations, so other edits in the editor do
        /// not count.
        /// </summary>
        internal bool ClubSectionsMatch(AppData editor) { return string.Equals(ClubFingerprint(original), ClubFingerprint(editor), StringComparison.Ordinal); }
        internal int SelectedCount { get { return Rows.Count(x => x.Decision == W2510ClubDecision.Apply && !x.Locked); } }
        internal AppData BuildCandidate()
        {
            // Every unlocked row must be Apply or Keep before a candidate can be built.
            if (Rows.Any(x => !x.Locked && x.Decision == W2510ClubDecision.Unresolved)) throw Error("ChooseAll");
            List<W2510ClubImportRow> selected = Rows.Where(x => !x.Locked && x.Decision == W2510ClubDecision.Apply).ToList(); if (selected.Count == 0) throw Error("Nothing");
            // Duplicates are rechecked among the selected rows only, so a flagged group is
            // resolved by applying one row and keeping the others.
            if (selected.GroupBy(x => x.Identity, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1) || selected.Where(x => !string.IsNullOrWhiteSpace(x.Replacement.OrganizationCode)).GroupBy(x => x.Replacement.OrganizationCode, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1)) throw Error("DuplicateChoice");
            AppData candidate = Clone(original);
            // An existing record is replaced at the position of its Id, compared ordinally, and
            // that Id must occur exactly once.
            foreach (W2510ClubImportRow row in selected) { ClubDirectoryRecord replacement = CloneRecord(row.Replacement); if (row.IsNew) candidate.ClubDirectory.Add(replacement); else { int index = candidate.ClubDirectory.FindIndex(x => x != null && string.Equals(x.Id, row.TargetId, StringComparison.Ordinal)); if (index < 0 || candidate.ClubDirectory.Count(x => x != null && string.Equals(x.Id,row.TargetId,StringComparison.Ordinal)) != 1) throw Error("Identity", row.Number); candidate.ClubDirectory[index] = replacement; }
                // New records get at least revision 1; updated ones get max(1, old)+1, so old 0
                // becomes 2 and old 3 becomes 4.
                replacement.DataStatus = "CSV-Import"; replacement.UserDefined = true; replacement.ModifiedAt = importTime; replacement.Revision = row.IsNew ? Math.Max(1, replacement.Revision) : Math.Max(1, replacement.Revision) + 1;
                // The plain club name list gains the name only when no trimmed, case-insensitive
                // equal exists.
                if (!candidate.Clubs.Any(x => Eq(x, replacement.Name))) candidate.Clubs.Add(replacement.Name);
                SynchronizeCandidateOrganization(candidate, original, row, replacement);
            }
            ValidateCandidate(candidate, selected);
            // Skipped counts every row not applied, locked and kept rows included.
            candidate.ImportLogs.Add(new ImportLogRecord{SourceSystem="CSV",SourceFile=SourceFile,ImportType="Offline-Vereinsverzeichnis",NewRecords=selected.Count(x => x.IsNew),UpdatedRecords=selected.Count(x => !x.IsNew),SkippedRecords=Rows.Count-selected.Count,Details="Vorschau und Einzelentscheidung; Vereinsdaten ohne Logos; leere Felder erhalten"});
            return candidate;
        }
        internal List<W2510ClubDifference> PreviewDifferences(W2510ClubImportRow row)
        {
            // Starts with the row's field differences and, unless the row is locked, simulates the
            // organization sync for this row alone on a fresh copy. It adds the changed
            // organization properties, with Before empty for organizations that did not exist.
            List<W2510ClubDifference> result = new List<W2510ClubDifference>(row.Differences);
            if (row.Locked) return result;
            AppData candidate = Clone(original); ClubDirectoryRecord replacement = CloneRecord(row.Replacement); SynchronizeCandidateOrganization(candidate, original, row, replacement);
            foreach (OrganizationRecord after in candidate.Organizations.Where(x => x != null))
            {
                OrganizationRecord before = original.Organizations.FirstOrDefault(x => x != null && Eq(x.Id, after.Id));
                foreach (string name in new[] { "Name", "ShortName", "OrganizationCode", "OrganizationType", "Federation", "ParentId", "Active", "RecordStatus" })
                {
                    PropertyInfo property = typeof(OrganizationRecord).GetProperty(name);
                    object a = property.GetValue(after, null), b = before == null ? null : property.GetValue(before, null);
                    if (!object.Equals(a, b)) result.Add(new W2510ClubDifference { Field = "Organization." + name, Before = Display(b), After = Display(a) });
                }
            }
            return result;
        }
        private static void SynchronizeCandidateOrganization(AppData candidate, AppData baseline, W2510ClubImportRow row, ClubDirectoryRecord replacement)
        {
            // First throws if the target Id is no longer in the baseline.
            ClubDirectoryRecord old = row.IsNew ? null : baseline.ClubDirectory.First(x => x != null && x.Id == row.TargetId);
            // On a rename, the single organization carrying the old name takes the new name. More
            // than one such organization, or another organization already using the new name, is a
            // conflict.
            if (old != null && !Eq(old.Name, replacement.Name))
            {
                List<OrganizationRecord> oldOrganizations = candidate.Organizations.Where(x => x != null && Eq(x.Name, old.Name)).ToList();
                if (oldOrganizations.Count > 1 || candidate.Organizations.Any(x => x != null && Eq(x.Name, replacement.Name) && !oldOrganizations.Contains(x))) throw Error("OrganizationConflict", row.Number);
                if (oldOrganizations.Count == 1) oldOrganizations[0].Name = replacement.Name;
            }
            // Even without a rename, the name must identify at most one organization before it is
            // synchronized.
            if (candidate.Organizations.Count(x => x != null && Eq(x.Name, replacement.Name)) > 1) throw Error("OrganizationConflict", row.Number);
            OrganizationRecord organization = W3DataTools.FindByName(candidate, replacement.Name);
            if (organization != null && W3DataTools.IsFixedPersonalizedOrganization(organization.Name)) throw Error("Protected");
            W31ClubDirectoryTools.SynchronizeOrganization(candidate, replacement);
        }
        private static void ValidateCandidate(AppData candidate, List<W2510ClubImportRow> selected)
        {
            // For each applied record, the name must be non-empty and unprotected, its code unique
            // in the directory, its name, PLZ and Ort combination unique, and no organization may
            // hold the same code under another name.
            foreach (W2510ClubImportRow row in selected) { ClubDirectoryRecord value = candidate.ClubDirectory.First(x => x != null && x.Id == row.Replacement.Id); if (string.IsNullOrWhiteSpace(value.Name) || W3DataTools.IsFixedPersonalizedOrganization(value.Name)) throw Error("Protected"); if (!string.IsNullOrWhiteSpace(value.OrganizationCode) && candidate.ClubDirectory.Count(x => x != null && Eq(x.OrganizationCode, value.OrganizationCode)) > 1) throw Error("Ambiguous",row.Number); if (candidate.ClubDirectory.Count(x => x != null && Eq(x.Name,value.Name)&&Eq(x.PostalCode,value.PostalCode)&&Eq(x.City,value.City))>1) throw Error("Ambiguous",row.Number); if (!string.IsNullOrWhiteSpace(value.OrganizationCode) && candidate.Organizations.Any(o => o != null && Eq(o.OrganizationCode,value.OrganizationCode) && !Eq(o.Name,value.Name))) throw Error("OrganizationConflict",row.Number); }
        }
        /// <summary>
        /// The destination receives copies, so it shares no list or record objects with the source.
        /// </summary>
        internal static void ApplyClubSections(AppData destination, AppData source) { AppData copy = Clone(source); destination.ClubDirectory = copy.ClubDirectory; destination.Clubs = copy.Clubs; destination.Organizations = copy.Organizations; destination.ImportLogs = copy.ImportLogs; }
        internal static string ClubFingerprint(AppData value)
        {
            if (value == null) throw new ArgumentNullException("value");
            // Only the three club lists are placed into an otherwise default AppData, so
            // ImportLogs and all other data leave this fingerprint unchanged.
            return Fingerprint(new AppData { Clubs = value.Clubs, ClubDirectory = value.ClubDirectory, Organizations = value.Organizations });
        }
        /// <summary>
        /// The deep copy is an XML round trip, so only members that XmlSerializer writes survive.
        /// </summary>
        internal static AppData Clone(AppData value) { XmlSerializer serializer = new XmlSerializer(typeof(AppData)); using (MemoryStream stream = new MemoryStream()) { serializer.Serialize(stream, value); stream.Position = 0; return (AppData)serializer.Deserialize(stream); } }
        private static ClubDirectoryRecord CloneRecord(ClubDirectoryRecord value) { XmlSerializer serializer = new XmlSerializer(typeof(ClubDirectoryRecord)); using (MemoryStream stream = new MemoryStream()) { serializer.Serialize(stream, value); stream.Position = 0; return (ClubDirectoryRecord)serializer.Deserialize(stream); } }
        /// <summary>
        /// The hash covers the serialized XML bytes and is returned as 64 lower-case hex
        /// characters.
        /// </summary>
        internal static string Fingerprint(AppData value) { if (value == null) throw new ArgumentNullException("value"); using (MemoryStream stream = new MemoryStream()) using (SHA256 sha = SHA256.Create()) { new XmlSerializer(typeof(AppData)).Serialize(stream, value); return BitConverter.ToString(sha.ComputeHash(stream.ToArray())).Replace("-","").ToLowerInvariant(); } }
        /// <summary>
        /// Null counts as empty, and values are trimmed and compared without regard to case.
        /// </summary>
        private static bool Eq(string a, string b) { return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// A missing column or a short record yields "".
        /// </summary>
        private static string Value(List<string> values, Dictionary<string,int> map, string name) { int i; return map.TryGetValue(name, out i) && i < values.Count ? (values[i] ?? "").Trim() : ""; }
        /// <summary>
        /// DateTime.MinValue is shown as empty; other dates use the dd.MM.yyyy format.
        /// </summary>
        private static string Display(object value) { if (value == null) return ""; if (value is DateTime) return ((DateTime)value)==DateTime.MinValue ? "" : ((DateTime)value).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture); return Convert.ToString(value, CultureInfo.InvariantCulture); }
        private static bool TryDate(string text, out DateTime date)
        {
            // Exact formats with the invariant culture; day-first dotted or slashed forms with or
            // without leading zeros, ISO dates, and timestamp variants are accepted.
            string[] formats = { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy HH:mm:ss", "d.M.yyyy H:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK" };
            return DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date);
        }
        /// <summary>
        /// Columns and Properties are parallel arrays and must keep the same length and order.
        /// </summary>
        private static readonly string[] Columns = { "Vereinsname", "Kurzname", "Strasse", "PLZ", "Ort", "Bundesland", "Verband", "Landesverband", "Bezirk_Kreis_Landesgruppe", "Website", "E-Mail", "Ansprechpartner", "Funktion", "Kontakt-E-Mail", "Telefon", "Weitere_Kontakte", "Bevorzugte_Ausgabe", "Kontakt_geprueft_am", "Vereinskennung", "Aliase", "Datenquelle" };
        private static readonly string[] Properties = { "Name", "ShortName", "StreetAddress", "PostalCode", "City", "State", "Federation", "StateFederation", "District", "Website", "Email", "ContactName", "ContactRole", "ContactEmail", "Phone", "AdditionalContactsText", "PreferredDispatch", "LastContactCheck", "OrganizationCode", "AliasesText", "DataSource" };
        /// <summary>
        /// The message text comes from W2510ClubText, with a row suffix when a row number above
        /// zero is given.
        /// </summary>
        private static System.IO.InvalidDataException Error(string key, int row = 0) { return new System.IO.InvalidDataException(W2510ClubText.T(key) + (row > 0 ? " (" + W2510ClubText.T("Row") + " " + row.ToString(CultureInfo.InvariantCulture) + ")" : "")); }
        internal static List<List<string>> ParseCsv(string text)
        {
            // quoted means inside quotes; closed means a closing quote was seen and the field has
            // not ended yet.
            List<List<string>> rows = new List<List<string>>(); List<string> row = new List<string>(); StringBuilder field = new StringBuilder(); bool quoted=false, closed=false; text=(text ?? "").TrimStart('\uFEFF');
            // A semicolon ends a field; CR, LF or CRLF end a record. Inside quotes, a doubled
            // quote is one literal quote and line breaks are kept. A quote may only open a field,
            // and after the closing quote only whitespace, which is dropped, may follow.
            for (int i = 0; i < text.Length; i++) { char c=text[i]; if(quoted){ if(c=='"'){ if(i+1<text.Length&&text[i+1]=='"'){ field.Append('"');i++;} else { quoted=false;closed=true; } } else field.Append(c); } else if(c==';'||c=='\r'||c=='\n'){ row.Add(field.ToString());field.Length=0;closed=false; if(c!=';'){rows.Add(row);row=new List<string>();if(c=='\r'&&i+1<text.Length&&text[i+1]=='\n')i++;} } else if(closed){ if(!Char.IsWhiteSpace(c)) throw Error("Quotes"); } else if(c=='"'){ if(field.Length>0) throw Error("Quotes"); quoted=true; } else field.Append(c); }
            // The last record is added only if data is pending, so a trailing line break adds no
            // empty record; closed catches a final "" field.
            if(quoted) throw Error("Quotes"); if((field.Length>0||row.Count>0)|closed){row.Add(field.ToString());rows.Add(row);} return rows;
        }
    }
}
