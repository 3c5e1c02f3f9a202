/*
 * Validates and builds SMX exchange packages that carry shooting results between the systems
 * labelled M and W, reading and writing them as SmxJsonNode trees. Preview checks an incoming
 * M-TO-W package and verifies its package and per-record SHA-256 checksums against a canonical
 * JSON form. It then classifies each record against local MobileSessionRecord entries as new,
 * unchanged, changed, withdrawn or in conflict. Capture and ApplySnapshot copy an accepted record
 * into a local entry, storing the snapshot, origin and checksums that later comparisons depend on.
 * CreateReturn goes the other way, building a W-TO-M package from chosen entries and re-checking
 * each one against those stored values. Packages without an Extension value take a simpler path
 * that compares revisions only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SchiesssportManagerW {
internal static class W1101Exchange {
    /// <summary>
    /// Written into the Extension property of return packages and stored on captured entries;
    /// IsExtended needs an exact match, and Preview rejects a package whose non-empty Extension
    /// differs.
    /// </summary>
    internal const string Extension = "M1970-EXTERNAL-EVENTS-AND-RETURN/1";
    /// <summary>
    /// Whitelist of snapshot property names: ValidateSnapshot rejects any snapshot holding a name
    /// outside it, but a listed name may be absent.
    /// </summary>
    private static readonly string[] SnapshotFields =
        ("type date startTime endTime disciplineId disciplineUuid membershipId inputMode totalScore plannedShotCount " +
         "recordedShotCount shotValues seriesIds shotIds resultFieldIds programVariantId officialProfileId federation " +
         "weaponType distance stance caliber timeRule note disciplineCodeSnapshot disciplineNameSnapshot ruleVersionSnapshot " +
         "federationSnapshot organizationIdSnapshot organizationNameSnapshot memberNumberSnapshot ruleSnapshot " +
         "disciplineRevision eventName eventOrganizer eventLocation championshipLevel placement participantCount " +
         "includeInOverallStatistics recordStatus").Split(' ');
    /// <summary>
    /// Yields "" for a null node, a missing property or an empty value, so callers compare with
    /// string literals without null checks.
    /// </summary>
    internal static string Text(SmxJsonNode node, string key) { var value = node == null ? null : node.Get(key); return value == null ? "" : value.AsString(); }
    /// <summary>
    /// Hashes the UTF-8 bytes without a byte order mark and returns 64 lowercase hex characters.
    /// The encoder is built to throw on unpaired surrogates instead of substituting them, so
    /// malformed text fails rather than hashing to some other value.
    /// </summary>
    internal static string Hash(string text) { using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(new UTF8Encoding(false, true).GetBytes(text)).Select(x => x.ToString("x2", CultureInfo.InvariantCulture))); }
    /// <summary>
    /// Matching happens after lower-casing, so "Geloescht" counts as withdrawn; both spellings,
    /// with and without umlauts, are accepted, and null counts as not withdrawn.
    /// </summary>
    internal static bool IsWithdrawn(string status) { return new[] { "zurueckgezogen", "geloescht", "inaktiv", "zurückgezogen", "gelöscht" }.Contains((status ?? "").ToLowerInvariant()); }
    internal static bool IsExtended(SmxJsonNode root) { return Text(root, "Extension") == Extension; }
    /// <summary>
    /// Reads a revision that must be written as a JSON number; zero chooses whether 0 is allowed,
    /// as for base revisions, or the minimum is 1.
    /// </summary>
    internal static int Revision(SmxJsonNode node, string name, bool zero) {
        var value = node == null ? null : node.Get(name); int result;
        // NumberStyles.None admits plain digits only, so -1, 1.0, 1e2, a quoted "3" or a value
        // beyond int range all throw.
        if (value == null || value.Kind != SmxJsonKind.Number || !int.TryParse(value.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out result) || result < (zero ? 0 : 1)) throw new InvalidDataException(name + ": ungültige Revision.");
        return result;
    }
    /// <summary>
    /// An identifier must be non-blank, at most 256 characters long and free of characters below
    /// code 32; failure throws, success returns nothing.
    /// </summary>
    internal static void RequireId(string value) { if (string.IsNullOrWhiteSpace(value) || value.Length > 256 || value.Any(x => x < 32)) throw new InvalidDataException("Eine dauerhafte Kennung fehlt oder ist ungültig."); }
    /// <summary>
    /// Accepts exactly 64 hex digits of either case and returns them lowercased, so later ordinal
    /// comparisons with Hash output line up.
    /// </summary>
    internal static string RequireHash(string value) { if (value == null || value.Length != 64 || value.Any(x => !Uri.IsHexDigit(x))) throw new InvalidDataException("Ungültige Inhaltsprüfsumme."); return value.ToLowerInvariant(); }
    /// <summary>
    /// The shortest accepted shape is yyyy-MM-ddTHH:mm:ssZ with exactly 20 characters, so a time
    /// without zone or fraction fails; the parsed value is discarded.
    /// </summary>
    internal static void RequireTime(string value) { DateTime parsed; if (value == null || value.Length < 20 || value[10] != 'T' || !DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) throw new InvalidDataException("Ungültiger Änderungszeitpunkt."); }
    /// <summary>
    /// Writes a JSON string literal; null comes out as "" with quotes, so null and empty input look
    /// the same.
    /// </summary>
    internal static string Quote(string value) {
        var b = new StringBuilder("\""); var text = value ?? "";
        for (int i = 0; i < text.Length; i++) { var c = text[i];
            switch (c) { case '"': b.Append("\\\""); break; case '\\': b.Append("\\\\"); break; case '\b': b.Append("\\b"); break; case '\f': b.Append("\\f"); break; case '\n': b.Append("\\n"); break; case '\r': b.Append("\\r"); break; case '\t': b.Append("\\t"); break; default: if (c < 32) b.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture)); else b.Append(c); break; } }
        return b.Append('"').ToString(); }
    internal static SmxJsonNode String(string value) { return new SmxJsonNode { Kind = SmxJsonKind.String, Text = value ?? "", Raw = Quote(value) }; }
    internal static SmxJsonNode Number(int value) { return new SmxJsonNode { Kind = SmxJsonKind.Number, Raw = value.ToString(CultureInfo.InvariantCulture) }; }
    /// <summary>
    /// Invariant culture keeps the decimal separator a point whatever the machine's locale.
    /// </summary>
    internal static SmxJsonNode Number(decimal value) { return new SmxJsonNode { Kind = SmxJsonKind.Number, Raw = value.ToString("G29", CultureInfo.InvariantCulture) }; }
    internal static SmxJsonNode Object() { return new SmxJsonNode { Kind = SmxJsonKind.Object }; }
    /// <summary>
    /// An existing property of that name keeps its position and only gets the new value; otherwise
    /// the property is appended, so insertion order is kept.
    /// </summary>
    internal static void Set(SmxJsonNode node, string name, SmxJsonNode value) {
        var existing = node.Properties.FirstOrDefault(x => x.Name == name); if (existing == null) node.Properties.Add(new SmxJsonProperty { Name = name, NameRaw = Quote(name), Value = value }); else existing.Value = value; }
    /// <summary>
    /// Deep copy made by serializing and re-parsing, so edits to the result leave the argument
    /// unchanged.
    /// </summary>
    internal static SmxJsonNode Copy(SmxJsonNode value) { return SmxJsonParser.Parse(value.ToCompactJson(false)); }
    /// <summary>
    /// Hashes the rule snapshot without capturedAt, disciplineId and disciplineUuid, so two rule
    /// snapshots differing only in those fields get the same value; the removal is done on a copy,
    /// leaving the snapshot passed in untouched.
    /// </summary>
    internal static string SemanticRuleChecksum(SmxJsonNode snapshot) { var rule = Copy(snapshot.Get("ruleSnapshot")); rule.Properties.RemoveAll(x => x.Name == "capturedAt" || x.Name == "disciplineId" || x.Name == "disciplineUuid"); return Hash(Canonical(rule)); }
    /// <summary>
    /// Canonical JSON used for every content and rule checksum here: keys are sorted, array order
    /// is kept, strings are re-escaped and numbers normalized, so source formatting does not change
    /// the hash.
    /// </summary>
    internal static string Canonical(SmxJsonNode value) {
        if (value == null) return "null";
        // Ordinal sorting compares UTF-16 code units, so "Z" sorts before "a".
        if (value.Kind == SmxJsonKind.Object) return "{" + string.Join(",", value.Properties.OrderBy(x => x.Name, StringComparer.Ordinal).Select(x => Quote(x.Name) + ":" + Canonical(x.Value))) + "}";
        if (value.Kind == SmxJsonKind.Array) return "[" + string.Join(",", value.ArrayItems.Select(Canonical)) + "]";
        if (value.Kind == SmxJsonKind.String) return Quote(value.Text);
        // Numbers pass through double, so precision beyond double is lost. Zero, including -0,
        // becomes "0", other values use the round-trip form. If that form has an exponent and the
        // magnitude lies in [1e-6, 1e21), it is rewritten in fixed notation: 1E-05 becomes
        // 0.00001. Outside that range the exponent gets an explicit sign and loses leading zeros:
        // 1E-07 becomes 1e-7. Non-finite or unparsable text throws.
        if (value.Kind == SmxJsonKind.Number) { double number; if (!double.TryParse(value.Raw, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsInfinity(number) || double.IsNaN(number)) throw new InvalidDataException("Ungültiger Zahlenwert."); if (number == 0.0) return "0"; var r = number.ToString("R", CultureInfo.InvariantCulture).ToLowerInvariant(); int exponentIndex = r.IndexOf('e'); if (exponentIndex >= 0) { var exponent = int.Parse(r.Substring(exponentIndex + 1), CultureInfo.InvariantCulture); r = Math.Abs(number) >= 1e-6 && Math.Abs(number) < 1e21 ? number.ToString("0.##############################", CultureInfo.InvariantCulture) : r.Substring(0, exponentIndex) + "e" + (exponent >= 0 ? "+" : "-") + Math.Abs(exponent).ToString(CultureInfo.InvariantCulture); } return r; }
        // Booleans, null and any other kind are emitted as their raw text.
        return value.Raw;
    }
    /// <summary>
    /// Throws InvalidDataException at the first broken rule; callers use it only as a gate before
    /// hashing or copying.
    /// </summary>
    internal static void ValidateSnapshot(SmxJsonNode snapshot) {
        if (snapshot == null || snapshot.Kind != SmxJsonKind.Object || snapshot.Properties.Any(x => !SnapshotFields.Contains(x.Name))) throw new InvalidDataException("Unbekannter oder fehlender SMX-Ergebnisinhalt.");
        // In order it checks: type is one of three values, date is exactly yyyy-MM-dd,
        // disciplineId is valid, and ruleSnapshot has snapshotVersion 1 and the same disciplineId.
        // Then inputMode must be shots or total, and shotValues an array of arrays, which must be
        // empty in total mode.
        var type = Text(snapshot, "type"); if (type != "training" && type != "wettkampf" && type != "meisterschaft") throw new InvalidDataException("Ergebnisart fehlt."); DateTime date; if (!DateTime.TryParseExact(Text(snapshot, "date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) throw new InvalidDataException("Ungültiges Ergebnisdatum."); RequireId(Text(snapshot, "disciplineId")); var rule = snapshot.Get("ruleSnapshot"); if (rule == null || rule.Kind != SmxJsonKind.Object || rule.Get("snapshotVersion") == null || rule.Get("snapshotVersion").AsInt() != 1 || Text(rule, "disciplineId") != Text(snapshot, "disciplineId")) throw new InvalidDataException("Der unveränderliche Regelsnapshot fehlt oder gehört zu einer anderen Disziplin."); var values = snapshot.Get("shotValues"); var mode = Text(snapshot, "inputMode"); if ((mode != "shots" && mode != "total") || values == null || values.Kind != SmxJsonKind.Array || values.ArrayItems.Any(x => x.Kind != SmxJsonKind.Array) || (mode == "total" && values.ArrayItems.Count != 0)) throw new InvalidDataException("Ungültige Eingabeart oder Schusswerte.");
        // A shot that is null or "" means no value. Any other shot must be a number or a string
        // that parses as a decimal with only a sign and a point, so 10.5 passes while 1e1 or 1,5
        // fail.
        foreach (var shot in values.ArrayItems.SelectMany(x => x.ArrayItems)) { if (shot.Kind != SmxJsonKind.Null && (shot.Kind != SmxJsonKind.String || shot.Text != "")) { decimal parsed; if ((shot.Kind != SmxJsonKind.Number && shot.Kind != SmxJsonKind.String) || !decimal.TryParse(shot.AsString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out parsed)) throw new InvalidDataException("Ungültiger Schusswert."); } }
        // totalScore is only checked in total mode; in shots mode it may hold anything.
        decimal total; if (mode == "total" && !decimal.TryParse(Text(snapshot, "totalScore"), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out total)) throw new InvalidDataException("Ungültiges Gesamtergebnis.");
        if (type == "meisterschaft" && new[] { "eventName", "eventOrganizer", "eventLocation", "championshipLevel" }.Any(x => string.IsNullOrWhiteSpace(Text(snapshot, x)))) throw new InvalidDataException("Veranstaltung, Veranstalter, Ort und Turnierart sind Pflicht.");
        // 0 means absent, so the bound applies only when both values are present: placement 5 with
        // 3 participants throws, placement 5 with no count passes.
        var placement = OptionalPositiveInteger(snapshot.Get("placement")); var participants = OptionalPositiveInteger(snapshot.Get("participantCount")); if (placement > 0 && participants > 0 && placement > participants) throw new InvalidDataException("Die Platzierung übersteigt die Teilnehmerzahl.");
        // Only the two ASCII spellings are valid inside a snapshot, although IsWithdrawn accepts
        // more.
        if (Text(snapshot, "recordStatus") != "aktiv" && Text(snapshot, "recordStatus") != "zurueckgezogen") throw new InvalidDataException("Ungültiger Ergebnisstatus."); }
    /// <summary>
    /// Absent, JSON null or "" gives 0. Otherwise the value must be an unquoted integer from 1 to
    /// 1,000,000, so "3" as a string throws.
    /// </summary>
    private static int OptionalPositiveInteger(SmxJsonNode value) { if (value == null || value.Kind == SmxJsonKind.Null || (value.Kind == SmxJsonKind.String && value.Text == "")) return 0; int number; if (value.Kind != SmxJsonKind.Number || !int.TryParse(value.Raw, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 || number > 1000000) throw new InvalidDataException("Platzierung/Teilnehmerzahl müssen positive ganze Zahlen sein."); return number; }
    /// <summary>
    /// Builds one row per package record, in package order, without touching local entries. Any
    /// failed check throws and aborts the whole preview, so no partial result is returned. Each
    /// row's Apply tells the caller whether to apply it.
    /// </summary>
    internal static List<W1101ExchangePreview> Preview(SmxJsonNode package, IEnumerable<MobileSessionRecord> local) {
        bool extended = IsExtended(package);
        // A package that names some other extension is refused rather than read in the simpler
        // format.
        if (Text(package, "Extension") != "" && !extended) throw new InvalidDataException("Die SMX-Erweiterung wird nicht unterstützt.");
        if (extended && Text(package, "Direction") != "M-TO-W") throw new InvalidDataException("Falsche Übertragungsrichtung.");
        // The sender Id is required in both formats and is the shooter every record and local
        // match is checked against.
        var shooter = Text(package.Get("Sender"), "Id"); RequireId(shooter);
        // CreateReturn hashes ToCompactJson(true) before adding Checksum; here the same
        // serialization of the received package is hashed and compared, ignoring case.
        if (extended) { RequireId(Text(package, "ExportId")); RequireHash(Text(package, "Checksum")); if (Text(package, "ChecksumAlgorithm") != "SHA-256" || !string.Equals(Hash(package.ToCompactJson(true)), Text(package, "Checksum"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Die SHA-256-Prüfsumme des erweiterten SMX-Pakets stimmt nicht."); }
        // Null local entries are skipped. Record Ids are compared ignoring case, origin keys
        // ordinally, as in CreateReturn.
        var localRecords = local.Where(x => x != null).ToList(); var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var seenOrigins = new HashSet<string>(StringComparer.Ordinal); var result = new List<W1101ExchangePreview>();
        foreach (var item in package.Get("Records").ArrayItems) {
            if (item.Kind != SmxJsonKind.Object) throw new InvalidDataException("Ungültiger Datensatz."); var id = Text(item, "Id"); RequireId(id); if (!seenIds.Add(id)) throw new InvalidDataException("Doppelte Datensatzkennung im Paket.");
            int revision = Revision(item, "Revision", false);
            // SingleOrDefault throws if two local entries share this Id under case-insensitive
            // comparison.
            var existing = localRecords.SingleOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // Each row starts as new and applicable; the checks below can only change that to
            // another status or to not applied.
            var row = new W1101ExchangePreview { Incoming = item, Existing = existing, Apply = true, Status = "neu" };
            if (extended) {
                var origin = item.Get("Origin"); var snapshot = item.Get("SessionSnapshot");
                // The record's shooter and its origin's shooter must both equal the sender, and
                // the origin system must be M or W.
                if (Text(item, "ShooterId") != shooter || Text(origin, "ShooterId") != shooter || (Text(origin, "System") != "M" && Text(origin, "System") != "W")) throw new InvalidDataException("Das Paket enthält Ergebnisse eines anderen Schützen oder einen unbekannten Ursprung.");
                RequireId(Text(origin, "RecordId")); var originKey = Text(origin, "System") + ":" + Text(origin, "RecordId"); if (!seenOrigins.Add(originKey)) throw new InvalidDataException("Doppelter Ursprungsdatensatz im Paket.");
                // An origin may match at most one local entry, and if an entry was found by Id it
                // must be that same one. With no Id match the origin match is used, so a record
                // under a new Id still finds its local copy.
                var origins = localRecords.Where(x => x.OriginSystem == Text(origin, "System") && x.OriginRecordId == Text(origin, "RecordId") && x.OriginShooterId == shooter).ToList(); if (origins.Count > 1 || (existing != null && origins.Count == 1 && !object.ReferenceEquals(existing, origins[0]))) throw new InvalidDataException("Datensatz- und Ursprungskennung widersprechen sich."); existing = existing ?? origins.FirstOrDefault(); row.Existing = existing;
                // An entry already captured from an exchange must keep the shooter and origin it
                // was captured with.
                if (existing != null && !string.IsNullOrEmpty(existing.ExchangeShooterId) && (existing.ExchangeShooterId != shooter || existing.OriginSystem != Text(origin, "System") || existing.OriginRecordId != Text(origin, "RecordId"))) throw new InvalidDataException("Ein vorhandener Datensatz gehört zu einem anderen Ursprung.");
                // The content checksum is recomputed from the canonical snapshot and compared with
                // the declared value after RequireHash lowercases it.
                ValidateSnapshot(snapshot); var checksum = RequireHash(Text(item, "ContentChecksum")); if (Hash(Canonical(snapshot)) != checksum) throw new InvalidDataException("Die Inhaltsprüfsumme eines Ergebnisses stimmt nicht.");
                // Base revision 0 means no earlier state and needs an empty BaseChecksum; any
                // other base needs a valid hash, which RequireHash enforces by throwing. The base
                // may not exceed the revision.
                int baseRevision = Revision(item, "BaseRevision", true); var baseChecksum = Text(item, "BaseChecksum").ToLowerInvariant(); if (baseRevision > revision || (baseRevision == 0 ? baseChecksum != "" : RequireHash(baseChecksum) == "")) throw new InvalidDataException("Ungültiger Ausgangsstand.");
                // Equal revision and base means the content must still equal the base. The item's
                // RecordStatus decides withdrawal, the snapshot's recordStatus must agree, and a
                // withdrawn record needs a WithdrawnAt time.
                if (revision == baseRevision && !string.Equals(baseChecksum, checksum, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Inhalt wurde ohne neue Revision geändert."); RequireTime(Text(item, "CreatedAt")); RequireTime(Text(item, "ModifiedAt")); bool withdrawn = IsWithdrawn(Text(item, "RecordStatus")); if (Text(snapshot, "recordStatus") != (withdrawn ? "zurueckgezogen" : "aktiv")) throw new InvalidDataException("Rücknahmestatus und Inhalt widersprechen sich."); if (withdrawn) RequireTime(Text(item, "WithdrawnAt"));
                // Identical content means unchanged. An entry not edited since import (revision 3,
                // checksum A) that receives revision 4 is changed. Otherwise the entry must equal
                // the incoming base. If the local copy was edited to content B while the incoming
                // base is A, the row is a conflict and not applied.
                if (existing != null) { if (existing.ContentChecksum == checksum) { row.Status = "unverändert"; row.Apply = false; } else if (!string.IsNullOrEmpty(existing.SessionSnapshotJson) && existing.ImportedRevision == existing.Revision && existing.ContentChecksum == existing.ImportedContentChecksum && revision > existing.ImportedRevision) row.Status = withdrawn ? "zurückgezogen/gelöscht" : "geändert"; else if (existing.ContentChecksum == baseChecksum && existing.Revision == baseRevision) row.Status = withdrawn ? "zurückgezogen/gelöscht" : "geändert"; else { row.Status = "Konflikt"; row.Conflict = true; row.Apply = false; row.Reason = "M und W besitzen unterschiedliche Ausgangsstände oder parallele Änderungen."; } }
                else if (withdrawn) row.Status = "zurückgezogen/gelöscht";
                // The rule checksum covers the whole canonical rule snapshot; a confirmed local
                // discipline key is carried over only when it matches exactly, otherwise
                // LocalDisciplineKey stays unset on the row.
                row.RuleChecksum = Hash(Canonical(snapshot.Get("ruleSnapshot"))); if (existing != null && existing.ConfirmedRuleChecksum == row.RuleChecksum) row.LocalDisciplineKey = existing.LocalDisciplineKey;
            } else if (existing != null) { if (!string.IsNullOrEmpty(existing.SessionSnapshotJson)) { row.Status = "Konflikt"; row.Conflict = true; row.Apply = false; row.Reason = "Eine alte SMX-Datei darf einen erweiterten Datensatz nicht still überschreiben."; } else if (existing.Revision >= revision) { row.Status = "unverändert/älter"; row.Apply = false; } else row.Status = IsWithdrawn(Text(item, "RecordStatus")) ? "zurückgezogen/gelöscht" : "geändert"; }
            // Checked for both formats: an Id already bound to one shooter cannot be reused for
            // another.
            if (existing != null && !string.IsNullOrEmpty(existing.ExchangeShooterId) && existing.ExchangeShooterId != shooter) throw new InvalidDataException("Eine Datensatzkennung wurde bereits für einen anderen Schützen verwendet.");
            result.Add(row);
        }
        return result;
    }
    internal static void Capture(MobileSessionRecord target, SmxJsonNode record, SmxJsonNode package) {
        // Plain packages record only the sender, export id and package checksum, then stop.
        target.ExchangeShooterId = Text(package.Get("Sender"), "Id"); target.SmxExportId = Text(package, "ExportId"); target.SmxPackageChecksum = Text(package, "Checksum"); if (!IsExtended(package)) return;
        // Imported, base and content values all take the incoming revision and checksum, so the
        // entry counts as unedited since import; Preview's second status branch and CreateReturn's
        // base checks compare against these.
        var snapshot = record.Get("SessionSnapshot"); var origin = record.Get("Origin"); target.ExchangeExtension = Extension; target.SessionSnapshotJson = snapshot.ToCompactJson(false); target.OriginSystem = Text(origin, "System"); target.OriginRecordId = Text(origin, "RecordId"); target.OriginShooterId = Text(origin, "ShooterId"); target.ContentChecksum = Text(record, "ContentChecksum").ToLowerInvariant(); target.ImportedContentChecksum = target.ContentChecksum; target.ImportedRevision = Revision(record, "Revision", false); target.BaseRevision = target.ImportedRevision; target.BaseChecksum = target.ContentChecksum; ApplySnapshot(target, snapshot); }
    internal static void ApplySnapshot(MobileSessionRecord target, SmxJsonNode snapshot) {
        // Revalidates so it can also be called on its own. DisciplineRevision defaults to 1 when
        // absent; placement and participant count are kept as text.
        ValidateSnapshot(snapshot); target.Type = Text(snapshot, "type"); target.Date = Text(snapshot, "date"); target.StartTime = Text(snapshot, "startTime"); target.EndTime = Text(snapshot, "endTime"); target.EventName = Text(snapshot, "eventName"); target.EventOrganizer = Text(snapshot, "eventOrganizer"); target.EventLocation = Text(snapshot, "eventLocation"); target.ChampionshipLevel = Text(snapshot, "championshipLevel"); target.Placement = Text(snapshot, "placement"); target.ParticipantCount = Text(snapshot, "participantCount"); target.InputMode = Text(snapshot, "inputMode"); target.DisciplineId = Text(snapshot, "disciplineId"); target.DisciplineRevision = snapshot.Get("disciplineRevision") == null ? 1 : snapshot.Get("disciplineRevision").AsInt(); target.Note = Text(snapshot, "note"); target.RecordStatus = Text(snapshot, "recordStatus");
        // Replaces any existing series, numbering them from 1 in array order.
        target.ShotSeries = new List<MobileShotSeries>(); int no = 1; foreach (var series in snapshot.Get("shotValues").ArrayItems) target.ShotSeries.Add(new MobileShotSeries { Number = no++, Values = series.ArrayItems.Select(x => x.AsDecimal()).ToList() });
        // Total is assigned only in total mode with a parseable value; otherwise the previous
        // Total stays.
        decimal total; var totalNode = snapshot.Get("totalScore"); if (target.InputMode == "total" && totalNode != null && decimal.TryParse(totalNode.AsString(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out total)) target.Total = total; }
    internal static SmxJsonNode CreateReturn(IEnumerable<MobileSessionRecord> selected, string exportId, DateTime now) {
        // An empty selection, more than 50,000 entries or a null entry throws; the shooter comes
        // from the first entry and is required of all the others.
        var chosen = selected.ToList(); if (chosen.Count == 0 || chosen.Count > 50000 || chosen.Any(x => x == null)) throw new InvalidDataException("Bitte ausdrücklich Datensätze auswählen."); var shooter = chosen[0].ExchangeShooterId; RequireId(shooter); RequireId(exportId);
        if (chosen.Any(x => x.ExchangeShooterId != shooter || x.OriginShooterId != shooter || x.ExchangeExtension != Extension || string.IsNullOrWhiteSpace(x.LocalDisciplineKey))) throw new InvalidDataException("Das Rückpaket darf ausschließlich zugeordnete erweiterte Datensätze eines einzigen Schützen enthalten.");
        // Ids must be unique ignoring case and System:RecordId origin keys unique ordinally, the
        // same rules Preview applies on import.
        if (chosen.Select(x => x.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != chosen.Count || chosen.Select(x => x.OriginSystem + ":" + x.OriginRecordId).Distinct(StringComparer.Ordinal).Count() != chosen.Count) throw new InvalidDataException("Doppelte Ergebnis- oder Ursprungskennung.");
        // Header properties are set in a fixed order; CreatedAt is UTC with milliseconds and a Z
        // suffix.
        var root = Object(); Set(root, "Format", String("SCHIESSSPORT-MANAGER-EXCHANGE")); Set(root, "FormatVersion", String("1.0")); Set(root, "SchemaVersion", Number(9)); Set(root, "Extension", String(Extension)); Set(root, "Direction", String("W-TO-M")); Set(root, "SourceSystem", String("W")); Set(root, "CreatedAt", String(now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))); Set(root, "ExportId", String(exportId)); var recipient = Object(); Set(recipient, "Id", String(shooter)); Set(root, "Recipient", recipient); var filter = Object(); Set(filter, "Scope", String("selected-records")); Set(root, "Filter", filter);
        var records = new SmxJsonNode { Kind = SmxJsonKind.Array };
        foreach (var record in chosen) {
            // The stored snapshot is validated, then re-parsed from its canonical text so the
            // embedded copy has sorted keys and normalized numbers. Its hash must equal the stored
            // ContentChecksum, the revision may not fall below the base, an unchanged revision
            // needs the base checksum, and the rule hash must equal the confirmed one.
            var snapshot = SmxJsonParser.Parse(record.SessionSnapshotJson); ValidateSnapshot(snapshot); snapshot = SmxJsonParser.Parse(Canonical(snapshot)); var checksum = Hash(Canonical(snapshot)); if (checksum != record.ContentChecksum || record.Revision < record.BaseRevision || (record.Revision == record.BaseRevision && checksum != record.BaseChecksum) || Hash(Canonical(snapshot.Get("ruleSnapshot"))) != record.ConfirmedRuleChecksum) throw new InvalidDataException("Inhalt, Revision oder bestätigte Disziplinzuordnung stimmen nicht.");
            // Status is zurueckgezogen when withdrawn, else unveraendert or geaendert depending on
            // whether Revision equals BaseRevision. WithdrawnAt is checked and copied verbatim,
            // while the other times are rewritten as UTC.
            var item = Object(); Set(item, "Id", String(record.Id)); Set(item, "TrainingId", String(record.Id)); Set(item, "ShooterId", String(shooter)); Set(item, "Revision", Number(record.Revision)); bool withdrawn = IsWithdrawn(record.RecordStatus); Set(item, "RecordStatus", String(withdrawn ? "zurueckgezogen" : (record.Revision == record.BaseRevision ? "unveraendert" : "geaendert"))); Set(item, "CreatedAt", String(record.CreatedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))); Set(item, "ModifiedAt", String(record.ModifiedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))); if (withdrawn) { RequireTime(record.WithdrawnAt); Set(item, "WithdrawnAt", String(record.WithdrawnAt)); } Set(item, "SourceSystem", String("W")); var origin = Object(); Set(origin, "System", String(record.OriginSystem)); Set(origin, "RecordId", String(record.OriginRecordId)); Set(origin, "ShooterId", String(shooter)); Set(item, "Origin", origin); Set(item, "BaseRevision", Number(record.BaseRevision)); Set(item, "BaseChecksum", String(record.BaseChecksum)); Set(item, "ContentChecksum", String(checksum)); Set(item, "SessionSnapshot", snapshot); records.ArrayItems.Add(item);
        }
        // ChecksumAlgorithm is set before hashing, so the checksum covers it as well.
        Set(root, "Records", records); var summary = Object(); Set(summary, "RecordCount", Number(chosen.Count)); Set(root, "Summary", summary); Set(root, "ChecksumAlgorithm", String("SHA-256"));
        // The hash covers everything set so far, and Checksum is added last; any later Set would
        // make it stale.
        var compact = root.ToCompactJson(true); Set(root, "Checksum", String(Hash(compact))); return root; }
}
}
