/*
 * Reads member lists from CSV text, XLSX workbooks or a strict JSON document, turns them into rows
 * of field values, matches each row against the members already in AppData, and then either
 * applies the result or writes members back out as XLSX, CSV cells or JSON. Tabular input becomes
 * a W2510Table, and GuessMapping and Map turn it into W2510ImportRow items; ReadMembersJson builds
 * those rows directly. Plan validates every row and records a fingerprint of the data, and Apply
 * refuses to run unless that fingerprint still matches. Shared limits (MaximumRows,
 * MaximumInputBytes, 64 columns, 32767 characters per value) are enforced by each reader. Failures
 * are raised as InvalidDataException with message text looked up through E.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace SchiesssportManagerW {
    internal static class W2510FormatsCore {
        /// <summary>
        /// Counts data rows only; the readers allow MaximumRows + 1 rows so the header row fits.
        /// </summary>
        internal const int MaximumRows = 5000;
        /// <summary>
        /// 16 MiB, that is 16,777,216 bytes, checked by ReadInput before and after reading.
        /// </summary>
        internal const long MaximumInputBytes = 16L * 1024L * 1024L;
        /// <summary>
        /// N is the SpreadsheetML element namespace, R holds r:id attributes and relationship type
        /// URIs, and P is the namespace of the .rels parts.
        /// </summary>
        private static readonly XNamespace N = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace P = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// The canonical field keys. Their order matters: ReadCsvText compares the headers after
        /// the first one against Fields.Skip(1) in sequence. Map and ReadMembersJson reject keys
        /// outside this list, and MemberFields emits exactly these keys.
        /// </summary>
        internal static readonly string[] Fields = { "Id", "FirstName", "LastName", "BirthDate", "Club", "MemberNumber", "FederationNumber", "StateFederationNumber", "Gender", "Email", "Phone", "Active", "Note" };

        /// <summary>
        /// Every error message is localized through this key lookup.
        /// </summary>
        private static string E(string key) { return W2510FormatsText.T(key); }

        /// <summary>
        /// Returns 64 lowercase hex characters; BitConverter puts dashes between the bytes, and
        /// they are removed here.
        /// </summary>
        internal static string Hash(byte[] bytes) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Hashes the file as a stream instead of loading it into memory.
        /// </summary>
        internal static string HashFile(string path) { using (SHA256 h = SHA256.Create()) using (FileStream f = File.OpenRead(path)) return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Serializes the whole AppData with XmlSerializer and hashes the UTF-8 text. Plan stores
        /// this value and Apply compares it again, so any change to the serialized data in between,
        /// including a previous Apply, makes the plan unusable.
        /// </summary>
        internal static string Fingerprint(AppData data) {
            using (StringWriter w = new StringWriter(CultureInfo.InvariantCulture)) {
                new System.Xml.Serialization.XmlSerializer(typeof(AppData)).Serialize(w, data);
                return Hash(Encoding.UTF8.GetBytes(w.ToString()));
            }
        }

        /// <summary>
        /// A missing file and an oversized file both report TooLarge. The length is checked again
        /// after reading in case the file changed size between the two calls.
        /// </summary>
        private static byte[] ReadInput(string path) {
            FileInfo info = new FileInfo(path);
            if (!info.Exists || info.Length > MaximumInputBytes) throw new InvalidDataException(E("TooLarge"));
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length > MaximumInputBytes) throw new InvalidDataException(E("TooLarge"));
            return bytes;
        }
        /// <summary>
        /// The decoder is strict and throws on invalid byte sequences instead of substituting
        /// characters; every leading U+FEFF character is removed.
        /// </summary>
        private static string Utf8(byte[] bytes) { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }

        internal static W2510Table ReadCsv(string path, char delimiter) { return ReadCsvText(Utf8(ReadInput(path)), delimiter); }
        /// <summary>
        /// Character-by-character state machine. quoted means we are inside quotes, closed means a
        /// closing quote was just seen so only a delimiter or line break may follow, and fieldStart
        /// means no character of the current field has been read yet. Line breaks inside quotes
        /// stay part of the value because the quoted branch is checked first.
        /// </summary>
        internal static W2510Table ReadCsvText(string text, char delimiter) {
            if (delimiter != ';' && delimiter != ',' && delimiter != '\t') throw new InvalidDataException(E("Delimiter"));
            var rows = new List<List<string>>(); var cur = new List<string>(); var sb = new StringBuilder();
            bool quoted = false, closed = false, fieldStart = true;
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (quoted) {
                    // A doubled quote inside a quoted field yields one quote, so "a""b" reads as
                    // a"b; a single quote ends the quoted section.
                    if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; } else { quoted = false; closed = true; } }
                    else sb.Append(c);
                } else if (c == '"' && fieldStart) { quoted = true; fieldStart = false; }
                else if (c == delimiter) { cur.Add(sb.ToString()); sb.Clear(); fieldStart = true; closed = false; }
                else if (c == '\n' || c == '\r') {
                    // CRLF counts as one line break; a lone CR or LF also ends the row.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    cur.Add(sb.ToString()); sb.Clear();
                    // Rows whose fields are all empty, such as blank lines or a line of only
                    // delimiters, are dropped and not counted.
                    if (cur.Any(x => x.Length > 0)) rows.Add(cur);
                    cur = new List<string>(); fieldStart = true; closed = false;
                    // Checked at each row end, so reading stops early instead of collecting an
                    // unbounded list.
                    if (rows.Count > MaximumRows + 1) throw new InvalidDataException(E("TooLarge"));
                } else {
                    // Text after a closing quote ("a"b) or a quote in the middle of an unquoted
                    // field (a"b) makes the file invalid.
                    if (closed || c == '"') throw new InvalidDataException(E("CsvInvalid"));
                    sb.Append(c); fieldStart = false;
                }
                // Checked after every character: at most 32767 characters in the current field and
                // 64 completed fields in the current row.
                if (sb.Length > 32767 || cur.Count > 64) throw new InvalidDataException(E("TooLarge"));
            }
            // A quote that is never closed is an error, not a field running to the end of the
            // text.
            if (quoted) throw new InvalidDataException(E("CsvInvalid"));
            // Completes the last row when the text does not end with a line break.
            cur.Add(sb.ToString());
            if (cur.Any(x => x.Length > 0)) rows.Add(cur);
            // Too many rows also end up here and report NoRows instead of TooLarge.
            if (rows.Count == 0 || rows.Count > MaximumRows + 1) throw new InvalidDataException(E("NoRows"));
            // Header names are trimmed; data cells are kept exactly as read.
            var headers = rows[0].Select(x => x.Trim()).ToList(); CheckHeaders(headers);
            var table = new W2510Table { Name = "CSV", Headers = headers };
            foreach (var row in rows.Skip(1)) {
                // The reported number is the row's position among non-empty rows, with the header
                // counted as 1, so it matches the file line only when no blank lines were skipped.
                if (row.Count != headers.Count) throw new InvalidDataException(E("Columns") + " " + (table.Rows.Count + 2));
                table.Rows.Add(row);
            }
            if (table.Rows.Count == 0) throw new InvalidDataException(E("NoRows"));
            // Detects the program's own export: 13 headers, the first being WCSV1:Id or
            // WCSV1:Id:DEMO and the rest matching Fields case-sensitively and in order. For such
            // files the first header becomes Id and every cell has the two-apostrophe prefix from
            // SafeCsv removed.
            if (table.Headers.Count == Fields.Length && (table.Headers[0] == "WCSV1:Id" || table.Headers[0] == "WCSV1:Id:DEMO") && table.Headers.Skip(1).SequenceEqual(Fields.Skip(1))) {
                table.Headers[0] = "Id";
                foreach (List<string> own in table.Rows) for (int j = 0; j < own.Count; j++) own[j] = UnescapeOwnCsv(own[j]);
            }
            return table;
        }
        /// <summary>
        /// Headers must be 1 to 64 non-blank names that are unique when case is ignored; otherwise
        /// GuessMapping could map two columns to the same field.
        /// </summary>
        private static void CheckHeaders(List<string> headers) {
            if (headers.Count == 0 || headers.Count > 64 || headers.Any(string.IsNullOrWhiteSpace) || headers.Distinct(StringComparer.OrdinalIgnoreCase).Count() != headers.Count) throw new InvalidDataException(E("Headers"));
        }

        /// <summary>
        /// DTDs are refused and no external resolver is used, so the parts are read as plain XML;
        /// at most 64 million characters per document.
        /// </summary>
        private static XDocument Xml(Stream stream) {
            using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 64L * 1024L * 1024L })) return XDocument.Load(reader);
        }
        /// <summary>
        /// A missing part means the package is not a usable workbook.
        /// </summary>
        private static XDocument Xml(ZipArchive zip, string path) {
            ZipArchiveEntry entry = zip.GetEntry(path);
            if (entry == null) throw new InvalidDataException(E("XlsxInvalid"));
            using (Stream s = entry.Open()) return Xml(s);
        }
        /// <summary>
        /// Rejects packages with more than 512 entries, more than 64 MiB of declared uncompressed
        /// size, or two entry names that differ only in case. Any path containing vbaProject or
        /// externalLinks, or any .rels part with an External target, rejects the whole file.
        /// </summary>
        private static void CheckZip(ZipArchive zip) {
            if (zip.Entries.Count > 512 || zip.Entries.Sum(x => x.Length) > 64L * 1024L * 1024L || zip.Entries.GroupBy(x => x.FullName, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() != 1)) throw new InvalidDataException(E("TooLarge"));
            foreach (ZipArchiveEntry entry in zip.Entries) {
                if (entry.FullName.IndexOf("vbaProject", StringComparison.OrdinalIgnoreCase) >= 0 || entry.FullName.IndexOf("externalLinks", StringComparison.OrdinalIgnoreCase) >= 0) throw new InvalidDataException(E("XlsxExternal"));
                if (entry.FullName.EndsWith(".rels", StringComparison.OrdinalIgnoreCase)) using (Stream s = entry.Open()) if (Xml(s).Descendants(P + "Relationship").Any(x => (string)x.Attribute("TargetMode") == "External")) throw new InvalidDataException(E("XlsxExternal"));
            }
        }
        /// <summary>
        /// Returns the sheet names in workbook order; a sheet element without a name attribute
        /// contributes null.
        /// </summary>
        internal static List<string> SheetNames(string path) {
            using (MemoryStream ms = new MemoryStream(ReadInput(path))) using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read)) { CheckZip(zip); return Xml(zip, "xl/workbook.xml").Descendants(N + "sheet").Select(x => (string)x.Attribute("name")).ToList(); }
        }
        /// <summary>
        /// Resolves a relationship target against a fixed base pointing at xl/workbook.xml; the
        /// base only anchors the resolution and no request is made. worksheets/sheet1.xml becomes
        /// xl/worksheets/sheet1.xml, /xl/x.xml stays, and ../x.xml or a target on another host
        /// falls outside /xl/ and is rejected. Percent escapes are decoded last to get the zip
        /// entry name.
        /// </summary>
        private static string Resolve(string target) {
            if (string.IsNullOrWhiteSpace(target) || target.IndexOf('\\') >= 0 || target.IndexOf('?') >= 0 || target.IndexOf('#') >= 0) throw new InvalidDataException(E("XlsxInvalid"));
            Uri u = new Uri(new Uri("https://xlsx.invalid/xl/workbook.xml"), target);
            if (u.Host != "xlsx.invalid" || u.Scheme != "https" || !u.AbsolutePath.StartsWith("/xl/", StringComparison.Ordinal)) throw new InvalidDataException(E("XlsxExternal"));
            return Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/'));
        }
        /// <summary>
        /// Finds the sheet by exact name, follows its r:id through the workbook relationships, and
        /// requires the relationship type to end in /worksheet before reading cells.
        /// </summary>
        internal static W2510Table ReadXlsx(string path, string name) {
            using (MemoryStream ms = new MemoryStream(ReadInput(path))) using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Read)) {
                CheckZip(zip); XDocument wb = Xml(zip, "xl/workbook.xml"); XElement sheet = wb.Descendants(N + "sheet").SingleOrDefault(x => (string)x.Attribute("name") == name);
                if (sheet == null) throw new InvalidDataException(E("XlsxInvalid"));
                string id = (string)sheet.Attribute(R + "id"); XElement rel = Xml(zip, "xl/_rels/workbook.xml.rels").Descendants(P + "Relationship").SingleOrDefault(x => (string)x.Attribute("Id") == id);
                if (rel == null || !((string)rel.Attribute("Type") ?? "").EndsWith("/worksheet", StringComparison.Ordinal)) throw new InvalidDataException(E("XlsxInvalid"));
                List<string> shared = new List<string>(); ZipArchiveEntry sharedEntry = zip.GetEntry("xl/sharedStrings.xml");
                // Each shared string is the concatenation of every t element inside its si entry,
                // so rich-text runs are joined into one value.
                if (sharedEntry != null) using (Stream s = sharedEntry.Open()) shared = Xml(s).Descendants(N + "si").Select(x => string.Concat(x.Descendants(N + "t").Select(y => y.Value))).ToList();
                // Cells reference shared strings by index, so the list is capped at 30000 before
                // any cell is read.
                if (shared.Count > 30000) throw new InvalidDataException(E("TooLarge"));
                HashSet<int> dates = new HashSet<int>(); ZipArchiveEntry stylesEntry = zip.GetEntry("xl/styles.xml");
                if (stylesEntry != null) using (Stream s = stylesEntry.Open()) {
                        // Collects the cell style indices that show dates: built-in number formats
                        // 14 to 22, or custom formats that IsDateFormat accepts. The position i in
                        // cellXfs is what a cell's s attribute refers to.
                        XDocument styles = Xml(s); Dictionary<int, string> fmts = styles.Descendants(N + "numFmt").ToDictionary(x => (int)x.Attribute("numFmtId"), x => (string)x.Attribute("formatCode"));
                        List<XElement> xfs = styles.Descendants(N + "cellXfs").Elements(N + "xf").ToList();
                        for (int i = 0; i < xfs.Count; i++) { int fid = (int?)xfs[i].Attribute("numFmtId") ?? 0; string code; if ((fid >= 14 && fid <= 22) || (fmts.TryGetValue(fid, out code) && IsDateFormat(code))) dates.Add(i); }
                    }
                // The 1904 date system changes the base date used for serial numbers below.
                bool date1904 = wb.Descendants(N + "workbookPr").Any(x => (string)x.Attribute("date1904") == "1" || (string)x.Attribute("date1904") == "true");
                List<List<string>> all = new List<List<string>>(); XDocument dok = Xml(zip, Resolve((string)rel.Attribute("Target")));
                // Any formula element anywhere in the sheet rejects the whole sheet; stored
                // formula results are never taken as values.
                if (dok.Descendants(N + "f").Any()) throw new InvalidDataException(E("Formula"));
                foreach (XElement row in dok.Descendants(N + "sheetData").Elements(N + "row")) {
                    List<string> values = new List<string>(); HashSet<int> seen = new HashSet<int>();
                    foreach (XElement c in row.Elements(N + "c")) {
                        // Cells are placed by their reference, not by their order; gaps are filled
                        // with empty strings, and a duplicate column in one row or a column past
                        // the 64th is an error.
                        int pos = Column((string)c.Attribute("r")); if (pos < 0 || pos >= 64 || !seen.Add(pos)) throw new InvalidDataException(E("XlsxInvalid"));
                        while (values.Count <= pos) values.Add("");
                        // A missing t attribute means a number; types other than the listed ones
                        // are refused.
                        string t = (string)c.Attribute("t"); string raw = (string)c.Element(N + "v") ?? "";
                        if (t != null && !new[] { "n", "inlineStr", "s", "str", "b", "d", "e" }.Contains(t)) throw new InvalidDataException(E("XlsxInvalid"));
                        // Inline strings take their text from the t elements and ignore any v
                        // value.
                        if (t == "inlineStr") raw = string.Concat(c.Descendants(N + "t").Select(x => x.Value));
                        else if (t == "s") { int index; if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out index) || index < 0 || index >= shared.Count) throw new InvalidDataException(E("XlsxInvalid")); raw = shared[index]; }
                        else if (t == "e") throw new InvalidDataException(E("XlsxInvalid"));
                        else if (t == "d") { DateTime parsed; if (!DateTime.TryParseExact(raw, new[] { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "o" }, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed)) throw new InvalidDataException(E("Date")); raw = parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
                        else if (t == "b") { if (raw != "0" && raw != "1") throw new InvalidDataException(E("XlsxInvalid")); raw = raw == "1" ? "true" : "false"; }
                        else if (dates.Contains((int?)c.Attribute("s") ?? 0) && !string.IsNullOrEmpty(raw)) {
                            // Serials must be finite and between 0 and 2958465.
                            double serial; if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out serial) || double.IsNaN(serial) || double.IsInfinity(serial) || serial < 0 || serial > 2958465) throw new InvalidDataException(E("Date"));
                            // In the 1900 system serial 60 stands for 1900-02-29, a day the
                            // calendar does not have, so 60 and any fraction of it are rejected.
                            if (!date1904 && serial >= 60 && serial < 61) throw new InvalidDataException(E("Date"));
                            // 1900 system: serial 1 gives 1899-12-31 + 1 = 1900-01-01 and 59 gives
                            // 1900-02-28; from 61 one day is subtracted, so 61 gives 1900-03-01.
                            // In the 1904 system serial 0 is 1904-01-01. Any time fraction is
                            // dropped by the format.
                            DateTime baseDate = date1904 ? new DateTime(1904, 1, 1) : new DateTime(1899, 12, 31), dt = date1904 ? baseDate.AddDays(serial) : baseDate.AddDays(serial < 61 ? serial : serial - 1); raw = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                        }
                        // The same 32767-character value cap as the CSV reader.
                        if (raw.Length > 32767) throw new InvalidDataException(E("TooLarge"));
                        values[pos] = raw;
                    }
                    // Rows with no non-empty cell are skipped, as in the CSV reader.
                    if (values.Any(x => x.Length > 0)) all.Add(values);
                    if (all.Count > MaximumRows + 1) throw new InvalidDataException(E("TooLarge"));
                }
                // At least a header row and one data row are required.
                if (all.Count < 2) throw new InvalidDataException(E("NoRows"));
                List<string> headers = all[0].Select(x => x.Trim()).ToList(); CheckHeaders(headers);
                W2510Table table = new W2510Table { Name = name, Headers = headers };
                // Cells past the last header are allowed only when empty and are cut off; short
                // rows are padded, so every row has as many cells as there are headers.
                foreach (List<string> values in all.Skip(1)) { if (values.Count > headers.Count && values.Skip(headers.Count).Any(x => x.Length != 0)) throw new InvalidDataException(E("Columns")); while (values.Count < headers.Count) values.Add(""); table.Rows.Add(values.Take(headers.Count).ToList()); }
                return table;
            }
        }
        /// <summary>
        /// Removes quoted literals and backslash-escaped characters, then needs both y and d. For
        /// example dd.mm.yyyy is a date, while "day" 0 and mm:ss are not.
        /// </summary>
        private static bool IsDateFormat(string code) {
            string q = Regex.Replace(code ?? "", "\"[^\"]*\"|\\\\.", "").ToLowerInvariant();
            return q.Contains("y") && q.Contains("d");
        }
        /// <summary>
        /// Uppercase letters only. C5 gives 3, returned as 2; AA1 gives 27, returned as 26. BL is
        /// 64 and is the last accepted column, BM stops with TooLarge. The row part must be a plain
        /// number from 1 to 1048576.
        /// </summary>
        private static int Column(string reference) {
            if (string.IsNullOrEmpty(reference)) throw new InvalidDataException(E("XlsxInvalid"));
            int result = 0, i = 0;
            while (i < reference.Length && reference[i] >= 'A' && reference[i] <= 'Z') { result = result * 26 + (reference[i] - 'A' + 1); if (result > 64) throw new InvalidDataException(E("TooLarge")); i++; }
            int row; if (i == 0 || !int.TryParse(reference.Substring(i), NumberStyles.None, CultureInfo.InvariantCulture, out row) || row < 1 || row > 1048576) throw new InvalidDataException(E("XlsxInvalid")); return result - 1;
        }

        /// <summary>
        /// Each header is trimmed and stripped of trailing asterisks, so "FirstName *" matches
        /// FirstName; names and aliases are compared ignoring case. The first column matching a
        /// field keeps it, later matches are ignored, and unmatched headers stay unmapped.
        /// </summary>
        internal static Dictionary<string, int> GuessMapping(W2510Table table) {
            Dictionary<string, int> result = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < table.Headers.Count; i++) {
                string h = table.Headers[i].Trim().TrimEnd('*').Trim();
                foreach (string field in Fields) if (string.Equals(h, field, StringComparison.OrdinalIgnoreCase) || W2510FormatsText.HeaderAliases(field).Any(x => string.Equals(h, x, StringComparison.OrdinalIgnoreCase))) { if (!result.ContainsKey(field)) result.Add(field, i); break; }
            }
            return result;
        }
        /// <summary>
        /// Requires FirstName and LastName, known field keys, column indices inside the table and
        /// no column shared by two fields. Number is r + 2, the row's position with the header
        /// counted as 1.
        /// </summary>
        internal static List<W2510ImportRow> Map(W2510Table table, Dictionary<string, int> mapping) {
            if (!mapping.ContainsKey("FirstName") || !mapping.ContainsKey("LastName")) throw new InvalidDataException(E("NamesRequired"));
            if (mapping.Keys.Any(x => !Fields.Contains(x)) || mapping.Values.Any(x => x < 0 || x >= table.Headers.Count) || mapping.Values.Distinct().Count() != mapping.Count) throw new InvalidDataException(E("MappingInvalid"));
            var list = new List<W2510ImportRow>();
            for (int r = 0; r < table.Rows.Count; r++) { var row = new W2510ImportRow { Number = r + 2 }; foreach (var kv in mapping) row.Fields.Add(kv.Key, table.Rows[r][kv.Value]); list.Add(row); }
            return list;
        }
        /// <summary>
        /// Accepts only a top-level object limited to the listed keys, with schema and product
        /// exactly as shown. createdUtc and version must be strings when present, and demo must be
        /// a boolean. rows holds 1 to MaximumRows objects whose keys are field names and whose
        /// values are strings.
        /// </summary>
        internal static List<W2510ImportRow> ReadMembersJson(string path) {
            var obj = new W2510StrictJson(Utf8(ReadInput(path))).Read() as Dictionary<string, object>;
            if (obj == null || obj.Keys.Any(x => !new[] { "schema", "product", "createdUtc", "version", "demo", "rows" }.Contains(x)) || !obj.ContainsKey("schema") || !Equals(obj["schema"], "W-MEMBERS-1") || !obj.ContainsKey("product") || !Equals(obj["product"], "W") || !obj.ContainsKey("rows")) throw new InvalidDataException(E("JsonSchema"));
            foreach (var key in new[] { "createdUtc", "version" }) { object v; if (obj.TryGetValue(key, out v) && !(v is string)) throw new InvalidDataException(E("JsonSchema")); }
            object dv; if (obj.TryGetValue("demo", out dv) && !(dv is bool)) throw new InvalidDataException(E("JsonSchema"));
            var rows = obj["rows"] as List<object>; if (rows == null || rows.Count == 0 || rows.Count > MaximumRows) throw new InvalidDataException(E("NoRows"));
            var result = new List<W2510ImportRow>();
            foreach (object rowObj in rows) {
                var row = rowObj as Dictionary<string, object>;
                if (row == null || row.Keys.Any(x => !Fields.Contains(x)) || row.Values.Any(x => !(x is string))) throw new InvalidDataException(E("JsonSchema"));
                // Number is the 1-based position in the rows array.
                result.Add(new W2510ImportRow { Number = result.Count + 1, Fields = row.ToDictionary(x => x.Key, x => (string)x.Value, StringComparer.Ordinal) });
            }
            return result;
        }
        /// <summary>
        /// Converts a record into the same key set as Fields, using "" for null values and true or
        /// false for Active. Plan compares against this form and MembersJson exports it.
        /// </summary>
        internal static Dictionary<string, string> MemberFields(MemberRecord m) { return new Dictionary<string, string>(StringComparer.Ordinal) { {"Id", m.Id ?? ""},{"FirstName", m.FirstName ?? ""},{"LastName", m.LastName ?? ""},{"BirthDate", m.BirthDate ?? ""},{"Club", m.Club ?? ""},{"MemberNumber", m.MemberNumber ?? ""},{"FederationNumber", m.FederationNumber ?? ""},{"StateFederationNumber", m.StateFederationNumber ?? ""},{"Gender", m.Gender ?? ""},{"Email", m.Email ?? ""},{"Phone", m.Phone ?? ""},{"Active", m.Active ? "true" : "false"},{"Note", m.Note ?? ""} }; }
        /// <summary>
        /// A missing key or a null value reads as "", and values are always trimmed.
        /// </summary>
        private static string V(Dictionary<string, string> row, string field) { string value; return row.TryGetValue(field, out value) ? (value ?? "").Trim() : ""; }
        /// <summary>
        /// First name, last name, club and normalized birth date joined by the unit separator
        /// U+001F and uppercased. So Anna, Muster, SV, 01.02.1990 and anna, muster, sv, 1990-02-01
        /// produce the same identity.
        /// </summary>
        private static string Identity(Dictionary<string, string> row) { return string.Join("\x1F", new[] { V(row, "FirstName"), V(row, "LastName"), V(row, "Club"), NormalizeDate(V(row, "BirthDate")) }).ToUpperInvariant(); }
        /// <summary>
        /// Empty stays empty. Otherwise four formats are accepted and written as ISO, so 3.4.1985
        /// becomes 1985-04-03. Years before 1850 and dates after today are rejected.
        /// </summary>
        private static string NormalizeDate(string date) { DateTime parsed; if (date == "") return ""; if (!DateTime.TryParseExact(date, new[] { "yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) throw new InvalidDataException(E("Date")); if (parsed.Year < 1850 || parsed.Date > DateTime.Today) throw new InvalidDataException(E("Date")); return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Every surrogate must be a high surrogate followed directly by a low one; a lone low
        /// surrogate or a high surrogate at the end fails.
        /// </summary>
        private static bool ValidUnicode(string text) {
            for (int i = 0; i < text.Length; i++) if (char.IsSurrogate(text[i])) { if (!char.IsHighSurrogate(text[i]) || i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1])) return false; i++; }
            return true;
        }
        /// <summary>
        /// Matches the listed words in several languages after trimming and lowercasing. A blank
        /// value gives "", which Apply never writes, and any other word is an error.
        /// </summary>
        private static string Bool(string text) { if (string.IsNullOrWhiteSpace(text)) return ""; string v = text.Trim().ToLowerInvariant(); if (new[] { "true", "1", "ja", "yes", "oui", "si", "sí", "sim", "да", "ναι" }.Contains(v)) return "true"; if (new[] { "false", "0", "nein", "no", "nee", "non", "não", "нет", "όχι" }.Contains(v)) return "false"; throw new InvalidDataException(E("ActiveInvalid")); }

        /// <summary>
        /// Plans row by row inside try, so a failing row records a numbered error and produces no
        /// change while the other rows are still checked. ids and identities catch duplicates
        /// within the input, and usedExisting stops two rows from targeting the same existing
        /// member.
        /// </summary>
        internal static W2510MemberPlan Plan(AppData data, List<W2510ImportRow> rows) {
            var plan = new W2510MemberPlan { Fingerprint = Fingerprint(data) };
            var existing = data.Members ?? new List<MemberRecord>();
            // Matching needs existing ids that are present and unique ignoring case; otherwise
            // nothing is planned.
            if (existing.Any(x => x == null || string.IsNullOrWhiteSpace(x.Id)) || existing.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).Any(x => x.Count() > 1)) { plan.Errors.Add(E("ExistingIds")); return plan; }
            var usedExisting = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows) {
                try {
                    // Note keeps its surrounding spaces, may hold up to 4000 characters and allows
                    // tab, CR and LF. Every other field is trimmed, capped at 256 characters and
                    // free of control characters. The cleaned value is written back into the row.
                    foreach (var key in row.Fields.Keys.ToList()) { string s = key == "Note" ? (row.Fields[key] ?? "") : (row.Fields[key] ?? "").Trim(); if (!ValidUnicode(s) || s.Length > (key == "Note" ? 4000 : 256) || (key != "Note" && s.Any(char.IsControl)) || (key == "Note" && s.Any(x => char.IsControl(x) && x != '\n' && x != '\r' && x != '\t'))) throw new InvalidDataException(E("ValueInvalid")); row.Fields[key] = s; }
                    // Unknown keys only get here from callers of Map or ReadMembersJson that
                    // skipped their own checks; both names must be non-empty.
                    if (row.Fields.Keys.Any(x => !Fields.Contains(x)) || V(row.Fields, "FirstName") == "" || V(row.Fields, "LastName") == "") throw new InvalidDataException(E("NamesRequired"));
                    if (row.Fields.ContainsKey("BirthDate")) row.Fields["BirthDate"] = NormalizeDate(V(row.Fields, "BirthDate"));
                    if (row.Fields.ContainsKey("Active")) row.Fields["Active"] = Bool(V(row.Fields, "Active"));
                    string id = V(row.Fields, "Id"), identity = Identity(row.Fields);
                    // A repeated non-empty Id, or a repeated name, club and birth date within the
                    // input, fails the later row.
                    if ((id != "" && !ids.Add(id)) || !identities.Add(identity)) throw new InvalidDataException(E("DuplicateInput"));
                    var byIdentity = existing.Where(x => Identity(MemberFields(x)) == identity).ToList();
                    // SingleOrDefault cannot see duplicates here, since they were excluded before
                    // the loop.
                    MemberRecord exact = id == "" ? null : existing.SingleOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
                    // A given Id must not equal the MExchangeShooterId or ExternalId of any member
                    // other than the one it matches.
                    if (id != "" && existing.Any(x => !ReferenceEquals(x, exact) && (string.Equals(x.MExchangeShooterId ?? "", id, StringComparison.OrdinalIgnoreCase) || string.Equals(x.ExternalId ?? "", id, StringComparison.OrdinalIgnoreCase)))) throw new InvalidDataException(E("IdMismatch"));
                    // The Id matches one member but the identity belongs to another member.
                    if (exact != null && byIdentity.Any(x => !ReferenceEquals(x, exact))) throw new InvalidDataException(E("IdMismatch"));
                    // An unknown Id combined with an identity that already exists is treated as a
                    // contradiction, not as a new member.
                    if (id != "" && exact == null && byIdentity.Count != 0) throw new InvalidDataException(E("IdMismatch"));
                    // Without an Id match, two or more members with the same identity cannot be
                    // told apart.
                    if (exact == null && byIdentity.Count > 1) throw new InvalidDataException(E("Ambiguous"));
                    // The target is the Id match; otherwise, for rows without an Id, the single
                    // identity match. A row with an unknown Id becomes a new member.
                    MemberRecord target = exact ?? (id == "" ? byIdentity.FirstOrDefault() : null);
                    var weakCandidates = existing.Where(x => string.Equals(x.FirstName ?? "", V(row.Fields, "FirstName"), StringComparison.OrdinalIgnoreCase) && string.Equals(x.LastName ?? "", V(row.Fields, "LastName"), StringComparison.OrdinalIgnoreCase) && string.Equals(x.Club ?? "", V(row.Fields, "Club"), StringComparison.OrdinalIgnoreCase)).ToList();
                    // Without an Id, several members with the same names and club can only be
                    // separated by birth date, so a blank birth date on the row or on any
                    // candidate makes the row ambiguous.
                    if (id == "" && weakCandidates.Count > 1 && (V(row.Fields, "BirthDate") == "" || weakCandidates.Any(x => string.IsNullOrWhiteSpace(x.BirthDate)))) throw new InvalidDataException(E("Ambiguous"));
                    // A row that would create a member is refused when a member with the same
                    // names and club exists and either side lacks a birth date, because both could
                    // be the same person.
                    if (target == null && existing.Any(x => string.Equals(x.FirstName ?? "", V(row.Fields, "FirstName"), StringComparison.OrdinalIgnoreCase) && string.Equals(x.LastName ?? "", V(row.Fields, "LastName"), StringComparison.OrdinalIgnoreCase) && string.Equals(x.Club ?? "", V(row.Fields, "Club"), StringComparison.OrdinalIgnoreCase) && (string.IsNullOrWhiteSpace(x.BirthDate) || V(row.Fields, "BirthDate") == ""))) throw new InvalidDataException(E("Ambiguous"));
                    // One existing member can be the target of only one input row.
                    if (target != null && !usedExisting.Add(target.Id)) throw new InvalidDataException(E("DuplicateInput"));
                    // Same is true when every non-empty value except Id equals the stored value
                    // exactly; the stored birth date is normalized first. Empty input values are
                    // ignored, so a sparse row can still count as the same.
                    bool same = target != null && row.Fields.Where(x => x.Key != "Id" && x.Value != "").All(x => string.Equals(x.Key == "BirthDate" ? NormalizeDate(MemberFields(target)[x.Key]) : MemberFields(target)[x.Key], x.Value, StringComparison.Ordinal));
                    // Apply starts as true only for rows that would create a member.
                    plan.Changes.Add(new W2510MemberChange { Input = row, ExistingId = target == null ? "" : target.Id, Same = same, Apply = target == null });
                } catch (Exception ex) { plan.Errors.Add(E("Row") + " " + row.Number + ": " + ex.Message); }
            }
            // Checked after the loop, so row errors are reported as well.
            if (rows.Count == 0 || rows.Count > MaximumRows) plan.Errors.Add(E("NoRows"));
            return plan;
        }
        internal static void Apply(AppData data, W2510MemberPlan plan) {
            // Refuses a plan that has errors or was made for data that has changed since; after a
            // successful Apply the fingerprint differs, so the same plan cannot run twice.
            if (plan == null || plan.Errors.Count != 0 || !string.Equals(Fingerprint(data), plan.Fingerprint, StringComparison.Ordinal)) throw new InvalidOperationException(E("Changed"));
            foreach (var change in plan.Changes.Where(x => x.Apply && !x.Same)) {
                // The member is looked up again by exact Id, and a member that has disappeared
                // counts as a change to the data.
                MemberRecord m = change.ExistingId == "" ? null : data.Members.SingleOrDefault(x => x.Id == change.ExistingId);
                if (change.ExistingId != "" && m == null) throw new InvalidOperationException(E("Changed"));
                // A new member takes the input Id only when one was given; otherwise it keeps
                // whatever Id the new MemberRecord has.
                if (m == null) { m = new MemberRecord(); string id = V(change.Input.Fields, "Id"); if (id != "") m.Id = id; data.Members.Add(m); }
                // Only non-empty values are written, so a blank cell never clears an existing
                // field.
                foreach (var kv in change.Input.Fields.Where(x => x.Key != "Id" && x.Value != "")) {
                    switch (kv.Key) { case "FirstName": m.FirstName = kv.Value; break; case "LastName": m.LastName = kv.Value; break; case "BirthDate": m.BirthDate = kv.Value; break; case "Club": m.Club = kv.Value; break; case "MemberNumber": m.MemberNumber = kv.Value; break; case "FederationNumber": m.FederationNumber = kv.Value; break; case "StateFederationNumber": m.StateFederationNumber = kv.Value; break; case "Gender": m.Gender = kv.Value; break; case "Email": m.Email = kv.Value; break; case "Phone": m.Phone = kv.Value; break; case "Active": m.Active = kv.Value == "true"; break; case "Note": m.Note = kv.Value; break; }
                }
                // The revision becomes at least 2: 0 or 1 becomes 2, and 5 becomes 6. checked
                // throws instead of wrapping at int.MaxValue.
                m.ModifiedAt = DateTime.Now; m.Revision = checked(Math.Max(1, m.Revision) + 1);
                // A club that is not yet listed, ignoring case, is added to the club list.
                if (!string.IsNullOrWhiteSpace(m.Club) && !data.Clubs.Contains(m.Club, StringComparer.OrdinalIgnoreCase)) data.Clubs.Add(m.Club);
            }
        }

        /// <summary>
        /// Converts a 0-based column to letters without a zero digit. Column 0 and row 1 give A1;
        /// column 26 gives n = 27, whose last letter is A and whose remaining n = 1 gives A, so AA.
        /// </summary>
        private static string CellRef(int column, int row) { string name = ""; for (int n = column + 1; n > 0; n = (n - 1) / 26) name = ((char)('A' + ((n - 1) % 26))) + name; return name + row.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// The style index refers to cellXfs in Styles: 1 for headers, 5 for int, 2 for decimal, 3
        /// for DateTime, and for all other values 4 on even rows and 0 on odd rows, which gives
        /// alternating row shading.
        /// </summary>
        private static XElement XlsxCell(object value, int column, int row, bool header) {
            XElement c = new XElement(N + "c", new XAttribute("r", CellRef(column, row)), new XAttribute("s", header ? 1 : (value is int ? 5 : value is decimal ? 2 : value is DateTime ? 3 : (row % 2 == 0 ? 4 : 0))));
            // Numbers are written in invariant culture. DateTime becomes an OLE Automation serial
            // with the round-trip format, so the date style shows it as a date.
            if (!header && (value is decimal || value is int)) c.Add(new XElement(N + "v", Convert.ToString(value, CultureInfo.InvariantCulture)));
            else if (!header && value is DateTime) c.Add(new XElement(N + "v", ((DateTime)value).ToOADate().ToString("R", CultureInfo.InvariantCulture)));
            else { c.Add(new XAttribute("t", "inlineStr")); c.Add(new XElement(N + "is", new XElement(N + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""))); }
            return c;
        }
        /// <summary>
        /// UTF-8 without a byte order mark and without indentation.
        /// </summary>
        private static void WriteXml(ZipArchive zip, string name, XDocument doc) {
            using (Stream s = zip.CreateEntry(name, CompressionLevel.Optimal).Open()) using (XmlWriter w = XmlWriter.Create(s, new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false })) doc.Save(w);
        }
        /// <summary>
        /// Every sheet needs 1 to 64 headers, at most MaximumRows rows and rows exactly as wide as
        /// the headers. FileMode.CreateNew fails if the file exists, which suits the fresh
        /// temporary name that Atomic passes.
        /// </summary>
        internal static void WriteXlsx(string path, IList<W2510Sheet> sheets) {
            if (sheets.Count == 0 || sheets.Any(x => x.Headers.Length == 0 || x.Headers.Length > 64 || x.Rows.Count > MaximumRows || x.Rows.Any(y => y.Length != x.Headers.Length))) throw new InvalidDataException(E("TooLarge"));
            using (FileStream fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) using (ZipArchive zip = new ZipArchive(fs, ZipArchiveMode.Create)) {
                XNamespace ct = "http://schemas.openxmlformats.org/package/2006/content-types";
                XElement types = new XElement(ct + "Types", new XElement(ct + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")), new XElement(ct + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")), new XElement(ct + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")), new XElement(ct + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")));
                XElement workbook = new XElement(N + "workbook", new XAttribute(XNamespace.Xmlns + "r", R), new XElement(N + "bookViews", new XElement(N + "workbookView", new XAttribute("activeTab", "0"))));
                XElement workbookSheets = new XElement(N + "sheets"), names = new XElement(N + "definedNames");
                XElement rels = new XElement(P + "Relationships", new XElement(P + "Relationship", new XAttribute("Id", "styles"), new XAttribute("Type", R.NamespaceName + "/styles"), new XAttribute("Target", "styles.xml")));
                for (int index = 0; index < sheets.Count; index++) {
                    // Sheet n is numbered from 1 and uses relationship rIdn and part
                    // worksheets/sheetn.xml; the styles relationship uses the Id styles, so the
                    // two cannot collide.
                    W2510Sheet sheet = sheets[index]; string name = sheet.Name; string rid = "rId" + (index + 1), part = "worksheets/sheet" + (index + 1) + ".xml";
                    // Sheet names need 1 to 31 characters, none of [ ] : * ? / \, and must be
                    // unique ignoring case.
                    if (name.Length == 0 || name.Length > 31 || name.IndexOfAny(new[] { '[', ']', ':', '*', '?', '/', '\\' }) >= 0 || sheets.Take(index).Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException(E("XlsxInvalid"));
                    types.Add(new XElement(ct + "Override", new XAttribute("PartName", "/xl/" + part), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")));
                    workbookSheets.Add(new XElement(N + "sheet", new XAttribute("name", name), new XAttribute("sheetId", index + 1), new XAttribute(R + "id", rid)));
                    rels.Add(new XElement(P + "Relationship", new XAttribute("Id", rid), new XAttribute("Type", R.NamespaceName + "/worksheet"), new XAttribute("Target", part)));
                    // Repeats row 1 on every printed page; the sheet name is quoted, with inner
                    // apostrophes doubled.
                    names.Add(new XElement(N + "definedName", new XAttribute("name", "_xlnm.Print_Titles"), new XAttribute("localSheetId", index), "'" + name.Replace("'", "''") + "'!$1:$1"));
                    // Header row 1 has a fixed height of 30, and data rows start at row 2.
                    XElement data = new XElement(N + "sheetData", new XElement(N + "row", new XAttribute("r", 1), new XAttribute("ht", 30), new XAttribute("customHeight", "1"), sheet.Headers.Select((x, c) => XlsxCell(x, c, 1, true))));
                    for (int row = 0; row < sheet.Rows.Count; row++) data.Add(new XElement(N + "row", new XAttribute("r", row + 2), sheet.Rows[row].Select((x, c) => XlsxCell(x, c, row + 2, false))));
                    // SpreadsheetML requires these child elements in this order. The dimension and
                    // autofilter cover all cells, for example 3 headers and 10 rows give A1:C11.
                    // Row 1 is frozen, columns without a given width get 22, and pages print on A4
                    // landscape, one page wide. In the header and footer codes, &L and &R select
                    // the left and right sections, &D is the date, &P the page and &N the page
                    // count.
                    XElement worksheet = new XElement(N + "worksheet", new XElement(N + "sheetPr", new XElement(N + "pageSetUpPr", new XAttribute("fitToPage", "1"))), new XElement(N + "dimension", new XAttribute("ref", "A1:" + CellRef(sheet.Headers.Length - 1, sheet.Rows.Count + 1))), new XElement(N + "sheetViews", new XElement(N + "sheetView", new XAttribute("workbookViewId", "0"), new XElement(N + "pane", new XAttribute("ySplit", "1"), new XAttribute("topLeftCell", "A2"), new XAttribute("activePane", "bottomLeft"), new XAttribute("state", "frozen")))), new XElement(N + "sheetFormatPr", new XAttribute("defaultRowHeight", "18")), new XElement(N + "cols", sheet.Headers.Select((x, c) => new XElement(N + "col", new XAttribute("min", c + 1), new XAttribute("max", c + 1), new XAttribute("width", sheet.Widths != null && c < sheet.Widths.Length ? sheet.Widths[c] : 22D), new XAttribute("customWidth", "1")))), data, new XElement(N + "autoFilter", new XAttribute("ref", "A1:" + CellRef(sheet.Headers.Length - 1, sheet.Rows.Count + 1))), new XElement(N + "pageMargins", new XAttribute("left", ".3"), new XAttribute("right", ".3"), new XAttribute("top", ".45"), new XAttribute("bottom", ".45"), new XAttribute("header", ".2"), new XAttribute("footer", ".2")), new XElement(N + "pageSetup", new XAttribute("paperSize", "9"), new XAttribute("orientation", "landscape"), new XAttribute("fitToWidth", "1"), new XAttribute("fitToHeight", "0")), new XElement(N + "headerFooter", new XElement(N + "oddHeader", "&LW&R&D"), new XElement(N + "oddFooter", "&LDraleVex&R&P / &N")));
                    WriteXml(zip, "xl/" + part, new XDocument(worksheet));
                }
                // definedNames must follow sheets inside the workbook element.
                workbook.Add(workbookSheets); workbook.Add(names);
                WriteXml(zip, "xl/workbook.xml", new XDocument(workbook)); WriteXml(zip, "xl/_rels/workbook.xml.rels", new XDocument(rels));
                WriteXml(zip, "_rels/.rels", new XDocument(new XElement(P + "Relationships", new XElement(P + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Type", R.NamespaceName + "/officeDocument"), new XAttribute("Target", "xl/workbook.xml")))));
                WriteXml(zip, "[Content_Types].xml", new XDocument(types)); WriteXml(zip, "xl/styles.xml", XDocument.Parse(Styles));
            }
        }
        /// <summary>
        /// The six cellXfs entries are the indices used by XlsxCell. Index 3 uses built-in format
        /// 14, which ReadXlsx treats as a date, so exported dates read back as dates. Index 2 uses
        /// custom format 164, 0.00, and index 5 uses built-in format 1.
        /// </summary>
        private const string Styles = "<styleSheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'><numFmts count='1'><numFmt numFmtId='164' formatCode='0.00'/></numFmts><fonts count='2'><font><sz val='11'/><name val='Calibri'/></font><font><b/><sz val='11'/><color rgb='FFFFFFFF'/><name val='Calibri'/></font></fonts><fills count='4'><fill><patternFill patternType='none'/></fill><fill><patternFill patternType='gray125'/></fill><fill><patternFill patternType='solid'><fgColor rgb='FF234F70'/><bgColor indexed='64'/></patternFill></fill><fill><patternFill patternType='solid'><fgColor rgb='FFEDF3F7'/><bgColor indexed='64'/></patternFill></fill></fills><borders count='1'><border><left/><right/><top/><bottom/><diagonal/></border></borders><cellStyleXfs count='1'><xf numFmtId='0' fontId='0' fillId='0' borderId='0'/></cellStyleXfs><cellXfs count='6'><xf numFmtId='0' fontId='0' fillId='0' borderId='0' xfId='0'><alignment vertical='top' wrapText='1'/></xf><xf numFmtId='0' fontId='1' fillId='2' borderId='0' xfId='0' applyFont='1' applyFill='1'><alignment vertical='center' wrapText='1'/></xf><xf numFmtId='164' fontId='0' fillId='0' borderId='0' xfId='0' applyNumberFormat='1'/><xf numFmtId='14' fontId='0' fillId='0' borderId='0' xfId='0' applyNumberFormat='1'/><xf numFmtId='0' fontId='0' fillId='3' borderId='0' xfId='0' applyFill='1'><alignment vertical='top' wrapText='1'/></xf><xf numFmtId='1' fontId='0' fillId='0' borderId='0' xfId='0' applyNumberFormat='1'/></cellXfs><cellStyles count='1'><cellStyle name='Normal' xfId='0' builtinId='0'/></cellStyles></styleSheet>";

        /// <summary>
        /// Writes to a temporary file next to the target, so the final Replace or Move stays on the
        /// same volume. The target is replaced only after verify returns, and finally removes the
        /// temporary file when write or verify throws.
        /// </summary>
        internal static void Atomic(string path, Action<string> write, Action<string> verify) {
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { write(temp); verify(temp); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Values starting with an apostrophe, =, +, -, @, tab or CR, or whose first non-blank
        /// character is one of =+-@, get two apostrophes in front so spreadsheet programs show them
        /// as text. =SUM(A1) becomes "''=SUM(A1)", and -5 becomes "''-5". The result is always
        /// quoted, with inner quotes doubled.
        /// </summary>
        internal static string SafeCsv(string value) {
            string v = value ?? "";
            if (v.Length > 0 && (v[0] == '\'' || "=+-@\t\r".IndexOf(v[0]) >= 0 || (v.TrimStart().Length > 0 && "=+-@".IndexOf(v.TrimStart()[0]) >= 0))) v = "''" + v;
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// Removes exactly two leading apostrophes. ReadCsvText calls this only for files whose
        /// header marks them as the program's own export.
        /// </summary>
        internal static string UnescapeOwnCsv(string value) { return value == null || !value.StartsWith("''", StringComparison.Ordinal) ? value : value.Substring(2); }

        /// <summary>
        /// Parses a small subset of JSON: objects, arrays, strings, true and false, with no numbers
        /// and no null. pos is the one cursor all methods advance; duplicate keys and trailing text
        /// are errors.
        /// </summary>
        private sealed class W2510StrictJson {
            private readonly string text; private int pos;
            internal W2510StrictJson(string source) { text = source; }
            private void White() { while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++; }
            /// <summary>
            /// Skips whitespace, then consumes the expected character or fails.
            /// </summary>
            private void Need(char c) { White(); if (pos >= text.Length || text[pos++] != c) throw new InvalidDataException(E("JsonSchema")); }
            internal object Read() { object value = Value(0); White(); if (pos != text.Length) throw new InvalidDataException(E("JsonSchema")); return value; }
            private object Value(int depth) {
                White();
                // The root is depth 0, so at most seven levels. A members file uses object (0),
                // rows array (1), row object (2) and string (3).
                if (depth > 6 || pos >= text.Length) throw new InvalidDataException(E("JsonSchema"));
                if (text[pos] == '"') return StringValue();
                if (text[pos] == '{') {
                    pos++; var result = new Dictionary<string, object>(StringComparer.Ordinal); White();
                    if (pos < text.Length && text[pos] == '}') { pos++; return result; }
                    // After each pair either } or a comma must follow. A comma before } fails
                    // because StringValue then needs an opening quote.
                    while (true) { string k = StringValue(); Need(':'); object v = Value(depth + 1); if (result.ContainsKey(k)) throw new InvalidDataException(E("JsonSchema")); result.Add(k, v); White(); if (pos < text.Length && text[pos] == '}') { pos++; return result; } Need(','); White(); }
                }
                if (text[pos] == '[') {
                    pos++; var result = new List<object>(); White(); if (pos < text.Length && text[pos] == ']') { pos++; return result; }
                    // Arrays are capped at MaximumRows elements. A trailing comma fails because
                    // Value then meets ] and finds no literal.
                    while (true) { result.Add(Value(depth + 1)); if (result.Count > MaximumRows) throw new InvalidDataException(E("TooLarge")); White(); if (pos < text.Length && text[pos] == ']') { pos++; return result; } Need(','); }
                }
                // Only lowercase true and false are accepted; null, numbers and anything else fall
                // through to the error.
                foreach (string literal in new[] { "true", "false" }) if (pos + literal.Length <= text.Length && string.Equals(text.Substring(pos, literal.Length), literal, StringComparison.Ordinal)) { pos += literal.Length; return literal == "true"; }
                throw new InvalidDataException(E("JsonSchema"));
            }
            private string StringValue() {
                Need('"'); var sb = new StringBuilder();
                while (pos < text.Length) {
                    // Raw control characters below 0x20 must be escaped.
                    char c = text[pos++]; if (c == '"') return sb.ToString(); if (c < 0x20) throw new InvalidDataException(E("JsonSchema"));
                    if (c == '\\') {
                        if (pos >= text.Length) throw new InvalidDataException(E("JsonSchema"));
                        c = text[pos++];
                        switch (c) {
                            case '"': case '\\': case '/': sb.Append(c); break; case 'b': sb.Append('\b'); break; case 'f': sb.Append('\f'); break; case 'n': sb.Append('\n'); break; case 'r': sb.Append('\r'); break; case 't': sb.Append('\t'); break;
                            case 'u':
                                int code; if (pos + 4 > text.Length || !int.TryParse(text.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)) throw new InvalidDataException(E("JsonSchema")); sb.Append((char)code); pos += 4; break;
                            default: throw new InvalidDataException(E("JsonSchema"));
                        }
                    }
                    else sb.Append(c);
                    // The same 32767-character cap as for CSV and XLSX values.
                    if (sb.Length > 32767) throw new InvalidDataException(E("TooLarge"));
                }
                // The text ended before the closing quote.
                throw new InvalidDataException(E("JsonSchema"));
            }
        }
        /// <summary>
        /// Builds the document ReadMembersJson accepts: the same schema and product values, the
        /// version, a UTC timestamp in round-trip format, the demo flag and one string-valued
        /// object per member from MemberFields. The serializer allows output of up to 16 MiB
        /// characters.
        /// </summary>
        internal static string MembersJson(IEnumerable<MemberRecord> members, string version, bool demo) {
            return new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.Serialize(new Dictionary<string, object> { {"schema", "W-MEMBERS-1"}, {"product", "W"}, {"version", version}, {"createdUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)}, {"demo", demo}, {"rows", members.Select(MemberFields).ToList()} });
        }
    }
}
