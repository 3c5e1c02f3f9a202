/*
 * Writes a registration template as an .xlsx package through System.IO.Packaging and LINQ to XML,
 * and reads such files back as string tables. The writer creates workbook, styles and three
 * worksheet parts linked by relationship ids, storing every cell as an inline string whose style
 * number indexes the formats from BuildStyles. The reader resolves sheets through the workbook
 * relationships and flattens cells into row lists addressed by sheet row and column. ConvertRows
 * then turns the rows below a header row into dictionaries keyed by normalized header. Writer and
 * reader share one layout: metadata in column B of rows 2 to 5 and headers in row 7 of the
 * Schützen and Starts sheets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Text;
using System.Linq;
using System.Xml.Linq;

namespace SchiesssportManagerW
{
    public static class XlsxLite
    {
        private static readonly XNamespace SpreadsheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace RelationshipNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Relationship type URIs for the link from the package to the workbook and for the links
        /// from the workbook to its sheets and styles.
        /// </summary>
        private const string OfficeDocumentRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument";
        private const string WorksheetRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet";
        private const string StylesRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles";
        private const string SharedStringsRelationship = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/sharedStrings";
        /// <summary>
        /// Upper bounds for row numbers and column indices when reading. ReadSheetRows pads its
        /// lists up to the row and column a cell names, so these caps stop a far out-of-range
        /// reference from growing the lists past a sheet's size.
        /// </summary>
        private const int MaxSheetRows = 1048576;
        private const int MaxSheetColumns = 16384;

        private static string L(string text) { return W500Localization.ProgramText(text); }
        /// <summary>
        /// Builds a list-validation formula from the localized values, joined by commas inside
        /// double quotes. For example, Herr and Frau give "Herr,Frau" before localization. A comma
        /// inside a value would split it into two list entries.
        /// </summary>
        private static string ValidationList(params string[] values)
        {
            return "\"" + string.Join(",", values.Select(L).ToArray()) + "\"";
        }

        /// <summary>
        /// Finds a sheet by comparing W500Localization.Canonical of each sheet name, ignoring case,
        /// with the given name, so callers pass the canonical name rather than the localized one.
        /// Returns the first match in enumeration order; rows is null when nothing matches.
        /// </summary>
        private static bool TryGetSheet(Dictionary<string, List<List<string>>> sheets, string canonicalName, out List<List<string>> rows)
        {
            foreach (KeyValuePair<string, List<List<string>>> pair in sheets)
            {
                if (string.Equals(W500Localization.Canonical(pair.Key), canonicalName, StringComparison.OrdinalIgnoreCase))
                {
                    rows = pair.Value;
                    return true;
                }
            }
            rows = null;
            return false;
        }

        /// <summary>
        /// Replaces any file at path, then writes the workbook and styles parts, the package-level
        /// officeDocument relationship and one worksheet part per entry of sheetNames. The r:id of
        /// each sheet element (rId1 to rId3) must equal the id of the workbook relationship created
        /// for that sheet in the loop, because the reader resolves sheets through those ids. No
        /// shared strings part is written, since the cells carry inline strings.
        /// </summary>
        public static void WriteRegistrationTemplate(string path, string competitionName, DateTime competitionDate, string hostClub, string guestClub, string version)
        {
            // The delete is needed because FileMode.CreateNew throws when the file already exists.
            if (File.Exists(path)) File.Delete(path);
            using (Package package = Package.Open(path, FileMode.CreateNew, FileAccess.ReadWrite))
            {
                Uri workbookUri = PackUriHelper.CreatePartUri(new Uri("/xl/workbook.xml", UriKind.Relative));
                PackagePart workbookPart = package.CreatePart(workbookUri, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml", CompressionOption.Maximum);

                Uri stylesUri = PackUriHelper.CreatePartUri(new Uri("/xl/styles.xml", UriKind.Relative));
                PackagePart stylesPart = package.CreatePart(stylesUri, "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml", CompressionOption.Maximum);
                WriteXml(stylesPart, BuildStyles());

                // Order matters here. Index 0 becomes sheet1 with the member sheet, 1 becomes the
                // starts sheet and 2 the info sheet. This matches the branches in the loop below
                // and the sheetId/rId numbering.
                var sheetNames = new[] { L("Schützen"), L("Starts"), L("Hinweise") };
                XDocument workbook = new XDocument(new XDeclaration("1.0", "UTF-8", "yes"),
                    new XElement(SpreadsheetNs + "workbook",
                        new XAttribute(XNamespace.Xmlns + "r", RelationshipNs),
                        new XElement(SpreadsheetNs + "sheets",
                            sheetNames.Select((name, index) => new XElement(SpreadsheetNs + "sheet", new XAttribute("name", name), new XAttribute("sheetId", index + 1), new XAttribute(RelationshipNs + "id", "rId" + (index + 1))))
                        )
                    )
                );
                WriteXml(workbookPart, workbook);
                // Each part holds its XML before a relationship is created on or to it: Mono's
                // packaging reads the part when a relationship is added and fails on an empty one.
                package.CreateRelationship(workbookUri, TargetMode.Internal, OfficeDocumentRelationship, "rId1");
                workbookPart.CreateRelationship(new Uri("styles.xml", UriKind.Relative), TargetMode.Internal, StylesRelationship, "rIdStyles");

                for (int i = 0; i < sheetNames.Length; i++)
                {
                    Uri sheetUri = PackUriHelper.CreatePartUri(new Uri("/xl/worksheets/sheet" + (i + 1) + ".xml", UriKind.Relative));
                    PackagePart sheetPart = package.CreatePart(sheetUri, "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml", CompressionOption.Maximum);
                    XDocument sheet;
                    if (i == 0) sheet = BuildMembersSheet(competitionName, competitionDate, hostClub, guestClub, version);
                    else if (i == 1) sheet = BuildStartsSheet(competitionName, competitionDate, hostClub, guestClub, version);
                    else sheet = BuildInfoSheet();
                    WriteXml(sheetPart, sheet);
                    // The relative target resolves against /xl/workbook.xml to
                    // /xl/worksheets/sheetN.xml, and rIdN matches the r:id in the workbook's sheet
                    // element. The package relationship's rId1 belongs to a different source, so
                    // the two ids do not clash.
                    workbookPart.CreateRelationship(new Uri("worksheets/sheet" + (i + 1) + ".xml", UriKind.Relative), TargetMode.Internal, WorksheetRelationship, "rId" + (i + 1));
                }
                package.Flush();
            }
        }

        /// <summary>
        /// Reads a file laid out by WriteRegistrationTemplate and throws InvalidDataException if
        /// the Schützen or Starts sheet is missing. Competition metadata comes from column B of
        /// rows 2 to 5 of the member sheet, matching BuildMetadataRows. Row 7 of each sheet is the
        /// header row passed to ConvertRows.
        /// </summary>
        public static RegistrationImportFile ReadRegistrationTemplate(string path)
        {
            RegistrationImportFile result = new RegistrationImportFile();
            using (Package package = Package.Open(path, FileMode.Open, FileAccess.Read))
            {
                Dictionary<string, List<List<string>>> sheets = ReadAllSheets(package);
                List<List<string>> memberRows;
                if (!TryGetSheet(sheets, "Schützen", out memberRows)) throw new InvalidDataException(W500Localization.ProgramText("Das Tabellenblatt 'Schützen' fehlt."));
                List<List<string>> startRows;
                if (!TryGetSheet(sheets, "Starts", out startRows)) throw new InvalidDataException(W500Localization.ProgramText("Das Tabellenblatt 'Starts' fehlt."));

                result.CompetitionName = Cell(memberRows, 2, 2);
                DateTime parsedDate;
                // The writer stores the date as dd.MM.yyyy text, which parses directly. If the
                // cell is re-entered as a real date, its serial number goes through the numeric
                // branch of TryParseDate; anything unreadable becomes today.
                if (TryParseDate(Cell(memberRows, 3, 2), out parsedDate)) result.CompetitionDate = parsedDate; else result.CompetitionDate = DateTime.Today;
                result.HostClub = Cell(memberRows, 4, 2);
                result.GuestClub = Cell(memberRows, 5, 2);

                result.MemberRows = ConvertRows(memberRows, 7);
                result.StartRows = ConvertRows(startRows, 7);
            }
            return result;
        }

        /// <summary>
        /// Imports a free-form list from the first sheet the dictionary yields. The header row is
        /// the first row holding both Vorname and Nachname after normalization, and every non-blank
        /// row below it becomes a dictionary. A workbook with no readable sheets gives an empty
        /// list, and a sheet without such a row throws InvalidDataException.
        /// </summary>
        public static List<Dictionary<string, string>> ReadFirstSheetAsTable(string path)
        {
            using (Package package = Package.Open(path, FileMode.Open, FileAccess.Read))
            {
                Dictionary<string, List<List<string>>> sheets = ReadAllSheets(package);
                if (sheets.Count == 0) return new List<Dictionary<string, string>>();
                List<List<string>> rows = sheets.First().Value;
                int headerIndex = FindHeaderRow(rows, new[] { "Vorname", "Nachname" });
                if (headerIndex < 1) throw new InvalidDataException(W500Localization.ProgramText("Keine passende Kopfzeile mit Vorname/Nachname gefunden."));
                return ConvertRows(rows, headerIndex);
            }
        }

        /// <summary>
        /// The member sheet has six metadata rows, the header in row 7 and data from row 8.
        /// Validation ranges name columns by letter: H is the 8th header (Geschlecht) and K the
        /// 11th (Aktiv), so they must move if headers are reordered. Their end row matches maxRow,
        /// and the widths array holds one entry per header.
        /// </summary>
        private static XDocument BuildMembersSheet(string competitionName, DateTime competitionDate, string hostClub, string guestClub, string version)
        {
            string[] headers = new[] { "Melde-ID*", "Vorname*", "Nachname*", "Geburtsdatum", "Mitgliedsnummer", "Verbandsnummer", "Landesverbandsnummer", "Geschlecht", "E-Mail", "Telefon", "Aktiv", "Bemerkung" }.Select(L).ToArray();
            List<string[]> rows = BuildMetadataRows("Schützenmeldung", competitionName, competitionDate, hostClub, guestClub, version);
            rows.Add(headers);
            int columnCount = headers.Length;
            int maxRow = 500;
            var validations = new Dictionary<string, string>();
            validations.Add("H8:H500", ValidationList("Herr", "Frau"));
            validations.Add("K8:K500", ValidationList("Ja", "Nein"));
            return BuildWorksheet(rows, columnCount, maxRow, validations, new double[] { 14, 18, 20, 15, 18, 18, 21, 14, 25, 18, 12, 35 }, 7);
        }

        /// <summary>
        /// Uses the same layout as the member sheet. Column C is Ausführung and column D is
        /// Visierung, both validated for rows 8 to 800 to match maxRow.
        /// </summary>
        private static XDocument BuildStartsSheet(string competitionName, DateTime competitionDate, string hostClub, string guestClub, string version)
        {
            string[] headers = new[] { "Melde-ID*", "Disziplin*", "Ausführung", "Visierung", "Mannschaft", "Bemerkung" }.Select(L).ToArray();
            List<string[]> rows = BuildMetadataRows("Startmeldungen", competitionName, competitionDate, hostClub, guestClub, version);
            rows.Add(headers);
            int columnCount = headers.Length;
            int maxRow = 800;
            var validations = new Dictionary<string, string>();
            validations.Add("C8:C800", ValidationList("GK-Pistole", "GK-Revolver", "KK-Pistole", "KK-Revolver", "sonstige"));
            validations.Add("D8:D800", ValidationList("offen", "Leuchtpunkt", "Zielfernrohr", "sonstige"));
            return BuildWorksheet(rows, columnCount, maxRow, validations, new double[] { 14, 18, 22, 18, 20, 40 }, 7);
        }

        /// <summary>
        /// Two-column help text, with each string localized in place before the sheet is built.
        /// freezeAtRow 0 turns off the frozen pane, header styling and auto filter. maxRow is the
        /// row count plus two, so 22 rows give dimension A1:B24.
        /// </summary>
        private static XDocument BuildInfoSheet()
        {
            var rows = new List<string[]>();
            rows.Add(new[] { "Ausfüllhinweise zur Teilnehmermeldung" });
            rows.Add(new[] { "Die Datei ist zugleich Meldeformular und Importdatei für Schießsport-Manager Wettkampf W." });
            rows.Add(new[] { "Bitte die Blattnamen und Spaltenüberschriften nicht verändern." });
            rows.Add(new[] { "" });
            rows.Add(new[] { "Blatt Schützen" });
            rows.Add(new[] { "Melde-ID*", "Eindeutige Kennung innerhalb dieser Datei, z. B. S001. Sie verbindet den Schützen mit seinen Starts." });
            rows.Add(new[] { "Vorname* / Nachname*", "Pflichtangaben." });
            rows.Add(new[] { "Geburtsdatum", "Vorzugsweise TT.MM.JJJJ. Dient zusammen mit Geschlecht der automatischen Wertungsklasse." });
            rows.Add(new[] { "Mitglieds-/Verbandsnummern", "Alle vorhandenen Nummern eintragen; nicht vorhandene Felder leer lassen." });
            rows.Add(new[] { "Geschlecht", "Über die Auswahlliste Herr oder Frau wählen. Bei Disziplinen ohne Geschlechtertrennung wird das Feld nicht gewertet." });
            rows.Add(new[] { "Aktiv", "Ja oder Nein." });
            rows.Add(new[] { "" });
            rows.Add(new[] { "Blatt Starts" });
            rows.Add(new[] { "Melde-ID*", "Muss exakt einer Melde-ID aus dem Blatt Schützen entsprechen." });
            rows.Add(new[] { "Disziplin*", "Offizielle Kurzbezeichnung, z. B. K2, K18, K23 oder eine vom Veranstalter vorgegebene freie Disziplin." });
            rows.Add(new[] { "Ausführung", "Nur soweit die Disziplin mehrere Wertungsklassen kennt, z. B. GK-Pistole oder KK-Revolver." });
            rows.Add(new[] { "Visierung", "Nur soweit erforderlich, z. B. offen oder Leuchtpunkt." });
            rows.Add(new[] { "Mannschaft", "Optional; leer lassen, wenn keine Mannschaftswertung vorgesehen ist." });
            rows.Add(new[] { "" });
            rows.Add(new[] { "Mehrere Starts" });
            rows.Add(new[] { "Ein Schütze wird im Blatt Schützen nur einmal eingetragen. Im Blatt Starts kann dieselbe Melde-ID beliebig oft verwendet werden." });
            rows.Add(new[] { "Startzeiten werden nicht eingetragen. Diese werden erst durch den Veranstalter in W geplant." });
            for (int i = 0; i < rows.Count; i++) { for (int j = 0; j < rows[i].Length; j++) rows[i][j] = L(rows[i][j]); }
            return BuildWorksheet(rows, 2, rows.Count + 2, null, new double[] { 28, 100 }, 0);
        }

        /// <summary>
        /// Produces the six rows shared by the member and starts sheets: a title in A1, then
        /// label/value pairs in rows 2 to 6. ReadRegistrationTemplate reads column B of rows 2 to 5
        /// back, so their order is part of the file format. The date is written with the invariant
        /// culture as dd.MM.yyyy, the first format TryParseDate accepts.
        /// </summary>
        private static List<string[]> BuildMetadataRows(string title, string competitionName, DateTime date, string host, string guest, string version)
        {
            var rows = new List<string[]>();
            rows.Add(new[] { L(title) + " – " + L("Schießsport-Manager Wettkampf") + " " + version });
            rows.Add(new[] { L("Wettkampf"), competitionName ?? "" });
            rows.Add(new[] { L("Datum"), date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) });
            rows.Add(new[] { L("Veranstalter"), host ?? "" });
            rows.Add(new[] { L("Gastverein"), guest ?? "" });
            rows.Add(new[] { L("Hinweis"), L("Pflichtfelder sind mit * gekennzeichnet. Erläuterungen stehen im Blatt Hinweise.") });
            return rows;
        }

        /// <summary>
        /// Turns rows of strings into a worksheet document: list row i becomes sheet row i+1, and
        /// each value becomes an inline-string cell whose style index selects a cellXfs entry from
        /// BuildStyles. Children are added in the order the worksheet schema expects (dimension,
        /// sheetViews, sheetFormatPr, cols, sheetData, autoFilter, dataValidations, pageMargins),
        /// and moving one can make the file unreadable. freezeAtRow is the 1-based header row, and
        /// 0 means there is none.
        /// </summary>
        private static XDocument BuildWorksheet(List<string[]> rows, int columnCount, int maxRow, Dictionary<string, string> validations, double[] widths, int freezeAtRow)
        {
            XElement sheetData = new XElement(SpreadsheetNs + "sheetData");
            for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                XElement row = new XElement(SpreadsheetNs + "row", new XAttribute("r", rowIndex + 1));
                string[] values = rows[rowIndex] ?? new string[0];
                for (int colIndex = 0; colIndex < values.Length; colIndex++)
                {
                    string value = values[colIndex] ?? "";
                    // The first matching rule sets the style. 6 is the bordered default and 1 the
                    // title row. 2 and 3 are the label and value columns of rows 2 to 6. On the
                    // header row, 5 marks required columns ending in * and 4 the rest; for example
                    // "Vorname*" gets 5 and "Telefon" gets 4.
                    int styleId = 6;
                    if (rowIndex == 0) styleId = 1;
                    else if (rowIndex >= 1 && rowIndex <= 5 && colIndex == 0) styleId = 2;
                    else if (rowIndex >= 1 && rowIndex <= 5 && colIndex == 1) styleId = 3;
                    else if (freezeAtRow > 0 && rowIndex == freezeAtRow - 1) styleId = value.EndsWith("*", StringComparison.Ordinal) ? 5 : 4;
                    else if (freezeAtRow == 0)
                    {
                        if (rowIndex == 4 || (rowIndex > 4 && values.Length > 1 && colIndex == 0)) styleId = 2;
                    }
                    row.Add(InlineCell(CellReference(colIndex + 1, rowIndex + 1), value, styleId));
                }
                sheetData.Add(row);
            }
            XElement worksheet = new XElement(SpreadsheetNs + "worksheet");
            // The dimension covers the whole entry range, not only the filled rows: 12 columns
            // with maxRow 500 give A1:L500. Math.Max keeps the range correct if more rows than
            // maxRow were supplied.
            worksheet.Add(new XElement(SpreadsheetNs + "dimension", new XAttribute("ref", "A1:" + ColumnName(columnCount) + Math.Max(maxRow, rows.Count).ToString())));
            XElement sheetView = new XElement(SpreadsheetNs + "sheetView", new XAttribute("workbookViewId", "0"));
            if (freezeAtRow > 0)
            {
                // Freezes everything down to the header row: with freezeAtRow 7 the pane splits
                // after row 7 and scrolling starts at A8.
                sheetView.Add(new XElement(SpreadsheetNs + "pane", new XAttribute("ySplit", freezeAtRow), new XAttribute("topLeftCell", "A" + (freezeAtRow + 1)), new XAttribute("activePane", "bottomLeft"), new XAttribute("state", "frozen")));
            }
            worksheet.Add(new XElement(SpreadsheetNs + "sheetViews", sheetView));
            worksheet.Add(new XElement(SpreadsheetNs + "sheetFormatPr", new XAttribute("defaultRowHeight", "18")));
            XElement cols = new XElement(SpreadsheetNs + "cols");
            for (int i = 0; i < columnCount; i++)
            {
                // Columns beyond the widths array, or all columns when it is null, fall back to
                // width 18. Invariant formatting keeps a dot as the decimal separator.
                double width = widths != null && i < widths.Length ? widths[i] : 18;
                cols.Add(new XElement(SpreadsheetNs + "col", new XAttribute("min", i + 1), new XAttribute("max", i + 1), new XAttribute("width", width.ToString(CultureInfo.InvariantCulture)), new XAttribute("customWidth", "1")));
            }
            worksheet.Add(cols);
            worksheet.Add(sheetData);
            if (freezeAtRow > 0)
            {
                // The filter spans the header row through maxRow, for example A7:F800 on the
                // starts sheet.
                worksheet.Add(new XElement(SpreadsheetNs + "autoFilter", new XAttribute("ref", "A" + freezeAtRow + ":" + ColumnName(columnCount) + maxRow)));
            }
            if (validations != null && validations.Count > 0)
            {
                // Each entry becomes a list validation on its range. allowBlank lets cells stay
                // empty, and showErrorMessage makes the application refuse typed values that are
                // not in the list.
                XElement dv = new XElement(SpreadsheetNs + "dataValidations", new XAttribute("count", validations.Count));
                foreach (var pair in validations)
                {
                    dv.Add(new XElement(SpreadsheetNs + "dataValidation",
                        new XAttribute("type", "list"),
                        new XAttribute("allowBlank", "1"),
                        new XAttribute("showErrorMessage", "1"),
                        new XAttribute("sqref", pair.Key),
                        new XElement(SpreadsheetNs + "formula1", pair.Value)
                    ));
                }
                worksheet.Add(dv);
            }
            worksheet.Add(new XElement(SpreadsheetNs + "pageMargins", new XAttribute("left", "0.4"), new XAttribute("right", "0.4"), new XAttribute("top", "0.6"), new XAttribute("bottom", "0.6"), new XAttribute("header", "0.2"), new XAttribute("footer", "0.2")));
            return new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), worksheet);
        }

        /// <summary>
        /// Cell formats used by BuildWorksheet: 0 plain default; 1 title (font 1, fill 2, wrapped);
        /// 2 metadata label (font 2, fill 3, border); 3 metadata value (border only); 4 header
        /// (font 2, fill 2, wrapped, centered); 5 required header (font 3, fill 4); 6 bordered
        /// centered body cell. Xf takes positions in the fonts, fills and borders lists, so
        /// inserting an entry shifts later indices, and each count attribute must match its
        /// children. Fills 0 and 1 are the none and gray125 entries the format reserves.
        /// </summary>
        private static XDocument BuildStyles()
        {
            return new XDocument(
                new XDeclaration("1.0", "UTF-8", "yes"),
                new XElement(SpreadsheetNs + "styleSheet",
                    new XElement(SpreadsheetNs + "fonts",
                        new XAttribute("count", "4"),
                        Font("Calibri", 11, false, "000000"),
                        Font("Calibri", 16, true, "FFFFFF"),
                        Font("Calibri", 11, true, "FFFFFF"),
                        Font("Calibri", 11, true, "9C0006")
                    ),
                    new XElement(SpreadsheetNs + "fills",
                        new XAttribute("count", "5"),
                        Fill("none", "000000"),
                        Fill("gray125", "000000"),
                        Fill("solid", "1F2937"),
                        Fill("solid", "D9EAF7"),
                        Fill("solid", "FFC7CE")
                    ),
                    new XElement(SpreadsheetNs + "borders",
                        new XAttribute("count", "2"),
                        new XElement(SpreadsheetNs + "border", new XElement(SpreadsheetNs + "left"), new XElement(SpreadsheetNs + "right"), new XElement(SpreadsheetNs + "top"), new XElement(SpreadsheetNs + "bottom"), new XElement(SpreadsheetNs + "diagonal")),
                        new XElement(SpreadsheetNs + "border", BorderSide("left"), BorderSide("right"), BorderSide("top"), BorderSide("bottom"), new XElement(SpreadsheetNs + "diagonal"))
                    ),
                    new XElement(SpreadsheetNs + "cellStyleXfs",
                        new XAttribute("count", "1"),
                        Xf(0, 0, 0, false, false, false)
                    ),
                    new XElement(SpreadsheetNs + "cellXfs",
                        new XAttribute("count", "7"),
                        Xf(0, 0, 0, false, false, false),
                        Xf(1, 2, 0, true, true, false),
                        Xf(2, 3, 1, true, false, false),
                        Xf(0, 0, 1, true, false, false),
                        Xf(2, 2, 1, true, true, true),
                        Xf(3, 4, 1, true, true, true),
                        Xf(0, 0, 1, true, false, true)
                    ),
                    new XElement(SpreadsheetNs + "cellStyles",
                        new XAttribute("count", "1"),
                        new XElement(SpreadsheetNs + "cellStyle", new XAttribute("name", "Normal"), new XAttribute("xfId", "0"), new XAttribute("builtinId", "0"))
                    ),
                    new XElement(SpreadsheetNs + "dxfs", new XAttribute("count", "0")),
                    new XElement(SpreadsheetNs + "tableStyles", new XAttribute("count", "0"), new XAttribute("defaultTableStyle", "TableStyleMedium2"), new XAttribute("defaultPivotStyle", "PivotStyleLight16"))
                )
            );
        }

        /// <summary>
        /// Colors are passed as six hex digits, and the FF prefix makes the ARGB value fully
        /// opaque.
        /// </summary>
        private static XElement Font(string name, int size, bool bold, string rgb)
        {
            XElement font = new XElement(SpreadsheetNs + "font");
            if (bold) font.Add(new XElement(SpreadsheetNs + "b"));
            font.Add(new XElement(SpreadsheetNs + "sz", new XAttribute("val", size)));
            font.Add(new XElement(SpreadsheetNs + "color", new XAttribute("rgb", "FF" + rgb)));
            font.Add(new XElement(SpreadsheetNs + "name", new XAttribute("val", name)));
            font.Add(new XElement(SpreadsheetNs + "family", new XAttribute("val", "2")));
            return font;
        }

        /// <summary>
        /// Only solid fills carry colors; the none and gray125 pattern fills are written bare.
        /// </summary>
        private static XElement Fill(string patternType, string rgb)
        {
            XElement pattern = new XElement(SpreadsheetNs + "patternFill", new XAttribute("patternType", patternType));
            if (patternType == "solid")
            {
                pattern.Add(new XElement(SpreadsheetNs + "fgColor", new XAttribute("rgb", "FF" + rgb)));
                pattern.Add(new XElement(SpreadsheetNs + "bgColor", new XAttribute("indexed", "64")));
            }
            return new XElement(SpreadsheetNs + "fill", pattern);
        }

        private static XElement BorderSide(string name)
        {
            return new XElement(SpreadsheetNs + name, new XAttribute("style", "thin"), new XElement(SpreadsheetNs + "color", new XAttribute("rgb", "FF94A3B8")));
        }

        /// <summary>
        /// The apply flags are set only for non-zero indices, so each format claims only the parts
        /// that differ from entry 0. With alignment on, text is centered vertically, and wrap and
        /// center choose wrapText and centered versus left text. For example,
        /// Xf(3,4,1,true,true,true) is style 5: font 3, fill 4 and border 1 with wrapped, centered
        /// text.
        /// </summary>
        private static XElement Xf(int fontId, int fillId, int borderId, bool alignment, bool wrap, bool center)
        {
            XElement xf = new XElement(SpreadsheetNs + "xf", new XAttribute("numFmtId", "0"), new XAttribute("fontId", fontId), new XAttribute("fillId", fillId), new XAttribute("borderId", borderId), new XAttribute("xfId", "0"));
            if (fontId > 0) xf.Add(new XAttribute("applyFont", "1"));
            if (fillId > 0) xf.Add(new XAttribute("applyFill", "1"));
            if (borderId > 0) xf.Add(new XAttribute("applyBorder", "1"));
            if (alignment)
            {
                xf.Add(new XAttribute("applyAlignment", "1"));
                xf.Add(new XElement(SpreadsheetNs + "alignment", new XAttribute("vertical", "center"), new XAttribute("wrapText", wrap ? "1" : "0"), new XAttribute("horizontal", center ? "center" : "left")));
            }
            return xf;
        }

        /// <summary>
        /// Inline string cells keep the text inside the sheet, so no shared strings part is needed.
        /// xml:space preserve keeps leading and trailing spaces, and ReadCellValue reads these
        /// cells back through its inlineStr branch.
        /// </summary>
        private static XElement InlineCell(string reference, string value, int style)
        {
            return new XElement(SpreadsheetNs + "c",
                new XAttribute("r", reference),
                new XAttribute("t", "inlineStr"),
                new XAttribute("s", style),
                new XElement(SpreadsheetNs + "is", new XElement(SpreadsheetNs + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), value ?? ""))
            );
        }

        /// <summary>
        /// FileMode.Create replaces any earlier content of the part. UTF-8 is written without a
        /// byte order mark, matching the encoding named in each document's XML declaration.
        /// </summary>
        private static void WriteXml(PackagePart part, XDocument document)
        {
            using (Stream stream = part.GetStream(FileMode.Create, FileAccess.Write))
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                document.Save(writer);
            }
        }

        /// <summary>
        /// Returns the rows of every readable sheet, keyed by sheet name without regard to case.
        /// Each sheet element's r:id is resolved through the workbook part's relationships to a
        /// part URI. Entries without an id or pointing at a missing part are skipped, and a later
        /// sheet whose name differs only in case replaces an earlier one. Shared strings are loaded
        /// once and passed to every sheet; an unnamed sheet is stored as Tabelle.
        /// </summary>
        private static Dictionary<string, List<List<string>>> ReadAllSheets(Package package)
        {
            Uri workbookUri = PackUriHelper.CreatePartUri(new Uri("/xl/workbook.xml", UriKind.Relative));
            if (!package.PartExists(workbookUri)) throw new InvalidDataException(W500Localization.ProgramText("Ungültige XLSX-Datei: workbook.xml fehlt."));
            PackagePart workbookPart = package.GetPart(workbookUri);
            XDocument workbookDoc;
            using (Stream stream = workbookPart.GetStream(FileMode.Open, FileAccess.Read))
            {
                workbookDoc = XDocument.Load(stream);
            }
            List<string> sharedStrings = ReadSharedStrings(package);
            Dictionary<string, List<List<string>>> result = new Dictionary<string, List<List<string>>>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement sheetElement in workbookDoc.Descendants(SpreadsheetNs + "sheet"))
            {
                string name = (string)sheetElement.Attribute("name") ?? "Tabelle";
                string relationId = (string)sheetElement.Attribute(RelationshipNs + "id");
                if (string.IsNullOrWhiteSpace(relationId)) continue;
                PackageRelationship relationship = workbookPart.GetRelationship(relationId);
                Uri sheetUri = PackUriHelper.ResolvePartUri(workbookPart.Uri, relationship.TargetUri);
                if (!package.PartExists(sheetUri)) continue;
                PackagePart sheetPart = package.GetPart(sheetUri);
                XDocument sheetDoc;
                using (Stream stream = sheetPart.GetStream(FileMode.Open, FileAccess.Read))
                {
                    sheetDoc = XDocument.Load(stream);
                }
                result[name] = ReadSheetRows(sheetDoc, sharedStrings);
            }
            return result;
        }

        /// <summary>
        /// Each si entry becomes one string made by joining all of its t descendants, so rich-text
        /// runs come back as a single text. The list position is the index that cells of type s
        /// refer to, and a workbook without this part gives an empty list.
        /// </summary>
        private static List<string> ReadSharedStrings(Package package)
        {
            Uri uri = PackUriHelper.CreatePartUri(new Uri("/xl/sharedStrings.xml", UriKind.Relative));
            List<string> strings = new List<string>();
            if (!package.PartExists(uri)) return strings;
            XDocument doc;
            using (Stream stream = package.GetPart(uri).GetStream(FileMode.Open, FileAccess.Read))
            {
                doc = XDocument.Load(stream);
            }
            foreach (XElement si in doc.Descendants(SpreadsheetNs + "si"))
            {
                strings.Add(string.Concat(si.Descendants(SpreadsheetNs + "t").Select(x => (string)x)));
            }
            return strings;
        }

        /// <summary>
        /// List index + 1 equals the sheet row number, and within a row list index + 1 equals the
        /// column number. A first row with r="3" adds three empty lists and fills the third, and a
        /// cell C3 in an empty row pads two "" before its value. A row or cell without r goes after
        /// the last one held. Rows outside 1..MaxSheetRows and columns past MaxSheetColumns are
        /// dropped, and a repeated row number reuses and overwrites the same list.
        /// </summary>
        private static List<List<string>> ReadSheetRows(XDocument doc, List<string> sharedStrings)
        {
            List<List<string>> rows = new List<List<string>>();
            foreach (XElement row in doc.Descendants(SpreadsheetNs + "row"))
            {
                int rowIndex = ParseInt((string)row.Attribute("r"), rows.Count + 1);
                if (rowIndex < 1 || rowIndex > MaxSheetRows) continue;
                while (rows.Count < rowIndex) rows.Add(new List<string>());
                List<string> values = rows[rowIndex - 1];
                foreach (XElement cell in row.Elements(SpreadsheetNs + "c"))
                {
                    string cellReference = (string)cell.Attribute("r");
                    int colIndex = cellReference == null ? values.Count + 1 : ColumnIndex(cellReference);
                    if (colIndex > MaxSheetColumns) continue;
                    while (values.Count < colIndex) values.Add("");
                    values[colIndex - 1] = ReadCellValue(cell, sharedStrings);
                }
            }
            return rows;
        }

        /// <summary>
        /// Inline strings join all their t elements; otherwise the text of v is used. Type s looks
        /// the index up in sharedStrings when it is in range and returns the index text otherwise.
        /// Type b maps 1 to Ja and anything else to Nein. Numbers and dates come back as raw text,
        /// so a date cell yields its serial number.
        /// </summary>
        private static string ReadCellValue(XElement cell, List<string> sharedStrings)
        {
            string type = (string)cell.Attribute("t") ?? "";
            if (type == "inlineStr") return string.Concat(cell.Descendants(SpreadsheetNs + "t").Select(x => (string)x));
            string raw = (string)cell.Element(SpreadsheetNs + "v") ?? "";
            int index;
            if (type == "s" && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out index) && index >= 0 && index < sharedStrings.Count) return sharedStrings[index];
            if (type == "b") return raw == "1" ? "Ja" : "Nein";
            return raw;
        }

        /// <summary>
        /// headerRowOneBased names the header row and data starts on the next one: with 7, the
        /// header is list index 6 and records begin at index 7 (sheet row 8). Missing or entirely
        /// blank rows are skipped. Keys are normalized headers compared without case. Blank headers
        /// are ignored, a later column with the same key overwrites an earlier one, cells past the
        /// row's end become "", and values are trimmed.
        /// </summary>
        private static List<Dictionary<string, string>> ConvertRows(List<List<string>> rows, int headerRowOneBased)
        {
            List<Dictionary<string, string>> result = new List<Dictionary<string, string>>();
            if (rows == null || rows.Count < headerRowOneBased) return result;
            List<string> headers = rows[headerRowOneBased - 1].Select(NormalizeHeader).ToList();
            for (int r = headerRowOneBased; r < rows.Count; r++)
            {
                List<string> values = rows[r];
                if (values == null || values.All(string.IsNullOrWhiteSpace)) continue;
                Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < headers.Count; i++)
                {
                    string header = headers[i];
                    if (string.IsNullOrWhiteSpace(header)) continue;
                    dict[header] = i < values.Count ? (values[i] ?? "").Trim() : "";
                }
                result.Add(dict);
            }
            return result;
        }

        /// <summary>
        /// Trims the text, drops trailing asterisks and the spaces before them, then canonicalizes,
        /// so "Vorname*" and "Vorname *" both become Canonical("Vorname"). This keeps the
        /// required-field marks on the template headers out of the dictionary keys.
        /// </summary>
        private static string NormalizeHeader(string value)
        {
            string text = (value ?? "").Trim();
            if (text.EndsWith("*", StringComparison.Ordinal)) text = text.TrimEnd('*').Trim();
            return W500Localization.Canonical(text);
        }

        /// <summary>
        /// Scans from the top and returns the 1-based number of the first row that contains every
        /// required header after normalization, in any column and any case. Returns -1 when no row
        /// does.
        /// </summary>
        private static int FindHeaderRow(List<List<string>> rows, string[] requiredHeaders)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                List<string> normalized = rows[i].Select(NormalizeHeader).ToList();
                if (requiredHeaders.All(h => normalized.Any(x => string.Equals(x, h, StringComparison.OrdinalIgnoreCase)))) return i + 1;
            }
            return -1;
        }

        /// <summary>
        /// Does a 1-based lookup that returns "" for any row or column outside the data, so a
        /// missing metadata cell reads as empty instead of throwing.
        /// </summary>
        private static string Cell(List<List<string>> rows, int rowOneBased, int colOneBased)
        {
            if (rows == null || rowOneBased < 1 || rowOneBased > rows.Count) return "";
            List<string> row = rows[rowOneBased - 1];
            if (row == null || colOneBased < 1 || colOneBased > row.Count) return "";
            return row[colOneBased - 1] ?? "";
        }

        /// <summary>
        /// Tries the exact formats first, allowing extra whitespace and taking values without an
        /// offset as local time. Failing that, a number strictly between 1 and 100000 is read as an
        /// OLE Automation date, which covers date cells stored as serial numbers. On failure, date
        /// is MinValue.
        /// </summary>
        private static bool TryParseDate(string text, out DateTime date)
        {
            string value = (text ?? "").Trim();
            string[] formats = new[] { "dd.MM.yyyy", "d.M.yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd.MM.yyyy HH:mm:ss", "d.M.yyyy H:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK" };
            if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal, out date)) return true;
            double oadate;
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out oadate) && oadate > 1 && oadate < 100000)
            {
                date = DateTime.FromOADate(oadate);
                return true;
            }
            date = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Parses with the invariant culture and returns the fallback otherwise. ReadSheetRows
        /// relies on this to place a row with a missing or non-numeric r attribute after the last
        /// row held.
        /// </summary>
        private static int ParseInt(string text, int fallback)
        {
            int value;
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Reads the leading letters of a reference as a base-26 number with A = 1: "AB12" gives
        /// 1*26 + 2 = 28, and the first digit ends the scan. It stops once past MaxSheetColumns so
        /// the caller drops the cell. A reference with no leading letters yields column 1.
        /// </summary>
        private static int ColumnIndex(string reference)
        {
            int index = 0;
            foreach (char c in reference)
            {
                if (!char.IsLetter(c)) break;
                index = index * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
                if (index > MaxSheetColumns) break;
            }
            return Math.Max(1, index);
        }

        /// <summary>
        /// Joins the column letters and the row number, so (12, 7) gives L7.
        /// </summary>
        private static string CellReference(int column, int row)
        {
            return ColumnName(column) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Inverse of ColumnIndex in bijective base 26, where decrementing before each step makes Z
        /// and AA come out right. For 28: 27 % 26 = 1 gives B and 27 / 26 = 1; then 0 gives A, so
        /// the result is AB. Zero or less gives an empty string.
        /// </summary>
        private static string ColumnName(int column)
        {
            string result = "";
            while (column > 0)
            {
                column--;
                result = (char)('A' + column % 26) + result;
                column /= 26;
            }
            return result;
        }
    }
}
