using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    public partial class MainForm : Form
    {
        private static readonly string[] PlaceWords = { "Erster", "Zweiter", "Dritter", "Vierter", "Fünfter", "Sechster", "Siebter", "Achter", "Neunter", "Zehnter", "Elfter", "Zwölfter", "Dreizehnter", "Vierzehnter", "Fünfzehnter", "Sechzehnter", "Siebzehnter", "Achtzehnter", "Neunzehnter", "Zwanzigster" };

        private List<RankedRow> BuildRanking()
        {
            return RankedRow.Rank(current);
        }

        /// <summary>
        /// 7.1: the ranking list in the print preview, from where it is printed or written to a
        /// PDF printer.
        /// </summary>
        private void PrintRanking()
        {
            if (current == null || current.Participants.Count == 0)
            {
                W500Localization.ShowMessage("Keine Ergebnisse zum Drucken vorhanden.");
                return;
            }
            ReadControlsToCurrent();
            printRows = BuildRanking();
            // Every run (preview and print) starts again with the first row on page 1.
            printDocument.BeginPrint -= PrintDocument_BeginPrint;
            printDocument.BeginPrint += PrintDocument_BeginPrint;
            printDocument.DocumentName = W500Localization.ProgramText("Ergebnisliste") + " – " + SafeFileName(current.Name ?? "");
            ShowPrintPreviewWithConfiguredPrinter(printDocument, this, 1100, 850);
        }

        private void PrintDocument_BeginPrint(object sender, PrintEventArgs e)
        {
            printRowIndex = 0;
            printPageNumber = 1;
        }

        /// <summary>
        /// Settings.PrintMode "Direct" prints on the default printer; otherwise the printer
        /// dialog (which also offers PDF printers) is shown first.
        /// </summary>
        private void PrintWithConfiguredPrinter(PrintDocument document, Form owner)
        {
            if (document == null) return;
            try
            {
                if (PrinterSettings.InstalledPrinters.Count == 0)
                {
                    W500Localization.ShowMessage("Es ist kein Drucker eingerichtet. Bitte einen Drucker oder PDF-Drucker einrichten; die Druckvorschau bleibt verfügbar.", "Drucken", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (data.Settings != null && string.Equals(data.Settings.PrintMode, "Direct", StringComparison.OrdinalIgnoreCase))
                {
                    PrintThroughPrinter(document);
                    return;
                }
                using (PrintDialog dialog = new PrintDialog { Document = document, UseEXDialog = true, AllowSomePages = false })
                {
                    if (dialog.ShowDialog(owner) == DialogResult.OK) PrintThroughPrinter(document);
                }
            }
            catch (Exception ex)
            {
                W500Localization.ShowMessage("Der Druck konnte nicht ausgeführt werden.\n\n" + ex.Message, "Drucken", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Prints through the framework's printer controller with its status dialog and gives the
        /// document its own controller back: Mono's print preview leaves its preview controller on
        /// the document and prints into it whenever it draws the pages again. Under Mono the
        /// printer's graphics (libgdiplus) draws text as if the page's 1/100 inch were points, 1.39
        /// times too large and too far out, while lines sit right; in points scaled by 0.72 both
        /// agree.
        /// </summary>
        internal static void PrintThroughPrinter(PrintDocument document)
        {
            PrintController previous = document.PrintController;
            document.PrintController = new PrintControllerWithStatusDialog(Type.GetType("Mono.Runtime") != null ? new MonoPrinterPoints() : new StandardPrintController());
            try { document.Print(); }
            finally { document.PrintController = previous; }
        }

        private sealed class MonoPrinterPoints : StandardPrintController
        {
            public override Graphics OnStartPage(PrintDocument document, PrintPageEventArgs e)
            {
                Graphics graphics = base.OnStartPage(document, e);
                // Mono hands the same graphics to every page, so the scale is set, not added.
                graphics.PageUnit = GraphicsUnit.Point;
                graphics.ResetTransform();
                graphics.ScaleTransform(0.72f, 0.72f);
                return graphics;
            }
        }

        /// <summary>
        /// 6.2: closes the competition when the closure audit (6.1) finds nothing open. The status
        /// "Abgeschlossen" makes the results read-only.
        /// </summary>
        private void CompleteCompetition()
        {
            if (readOnlyMode) { ShowExpiredNotice(); return; }
            if (current == null) { W500Localization.ShowMessage("Bitte zuerst einen Wettkampf anlegen oder öffnen."); return; }
            if (IsCompetitionCompleted(current)) { W500Localization.ShowMessage("Der Wettkampf ist bereits abgeschlossen.", "6.2 Wettkampf abschließen", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            if (!W1805ConfirmParticipantDraft("Wettkampf abschließen")) return;
            ReadControlsToCurrent();
            List<string> issues = W1805ClosureIssues();
            if (issues.Count > 0)
            {
                W500Localization.ShowMessage(W500Localization.ProgramText("Abschluss nicht möglich") + ":\n\n- " + string.Join("\n- ", issues.ToArray()), "6.2 Wettkampf abschließen", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (W500Localization.ShowMessage("Den Wettkampf jetzt abschließen?\n\nDanach können Grunddaten, Teilnehmer und Ergebnisse nicht mehr geändert werden.", "6.2 Wettkampf abschließen", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            string previousStatus = current.Status;
            try
            {
                // The controls were read above; a completed record is not read from them any more.
                current.Status = CompletedStatus;
                PersistCurrentSilently();
            }
            catch (Exception ex)
            {
                current.Status = previousStatus;
                W500Localization.ShowMessage("Speichern fehlgeschlagen:\n\n" + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            RefreshParticipantViews();
            W500Localization.ShowMessage("Der Wettkampf wurde abgeschlossen.", "6.2 Wettkampf abschließen", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private bool IsDirectorPlaceholder(string text)
        {
            return string.IsNullOrWhiteSpace(text) || string.Equals(W500Localization.Canonical(text.Trim()), "Bitte eingeben", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stores a chosen certificate logo once the path names an existing file or is emptied,
        /// so single keystrokes of a typed path are not saved.
        /// </summary>
        private void PersistCertificateLogoSelection(TextBox box, bool left)
        {
            if (box == null || readOnlyMode || data == null) return;
            string path = (box.Text ?? "").Trim();
            if (path.Length > 0 && !File.Exists(path)) return;
            if (data.Settings == null) data.Settings = StandSettings.CreateDefaults();
            if (string.Equals(left ? data.Settings.CertificateLeftLogoPath : data.Settings.CertificateRightLogoPath, path, StringComparison.OrdinalIgnoreCase)) return;
            if (left) data.Settings.CertificateLeftLogoPath = path; else data.Settings.CertificateRightLogoPath = path;
            try { SaveData(); }
            catch (Exception ex) { UpdateStatus("Urkundengrafik nicht gespeichert: " + ex.Message); }
        }

        /// <summary>
        /// Path field with "Auswählen ..." and "Entfernen". A side that is not editable shows its
        /// fixed logo without the buttons being usable.
        /// </summary>
        private Control BuildImagePicker(TextBox box, Form owner, bool editable, string number)
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new Padding(0) };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Button choose = MakeButton("Auswählen ...", null, false);
            Button remove = MakeButton("Entfernen", null, false);
            SetCertificateNumber(choose, number);
            choose.Enabled = editable && !readOnlyMode;
            remove.Enabled = editable && !readOnlyMode;
            choose.Click += delegate
            {
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = W500Localization.ProgramText("Bilder (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|*.png;*.jpg;*.jpeg;*.bmp;*.gif") })
                {
                    if (File.Exists(box.Text)) dialog.InitialDirectory = Path.GetDirectoryName(box.Text);
                    if (dialog.ShowDialog(owner) == DialogResult.OK) box.Text = dialog.FileName;
                }
            };
            remove.Click += delegate { box.Text = ""; };
            panel.Controls.Add(box, 0, 0);
            panel.Controls.Add(choose, 1, 0);
            panel.Controls.Add(remove, 2, 0);
            return panel;
        }

        private static Image LoadCertificateImage(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                // Loaded from memory, so the file is not kept locked while the document exists.
                using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(path)))
                using (Image image = Image.FromStream(stream))
                    return new Bitmap(image);
            }
            catch { return null; }
        }

        private static void DrawImageFitted(Graphics g, Image image, RectangleF area)
        {
            if (image == null || image.Width <= 0 || image.Height <= 0) return;
            float scale = Math.Min(area.Width / image.Width, area.Height / image.Height);
            float w = image.Width * scale, h = image.Height * scale;
            g.DrawImage(image, area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        }

        /// <summary>
        /// The place as set in 9.2: "Platz: 1", "1. Platz" or "Erster Platz" (words up to 20,
        /// numbers above).
        /// </summary>
        private string FormatCertificatePlace(string place)
        {
            string style = data.Settings == null ? "Platz: 1" : data.Settings.CertificatePlacementStyle;
            int number;
            if (!int.TryParse((place ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) || number <= 0) return (place ?? "").Trim();
            if (style == "Erster Platz" && number <= PlaceWords.Length) return PlaceWords[number - 1] + " Platz";
            if (style == "Platz: 1") return "Platz: " + number.ToString(CultureInfo.InvariantCulture);
            return number.ToString(CultureInfo.InvariantCulture) + ". Platz";
        }

        /// <summary>
        /// One portrait certificate: logos at the top corners, the document type, the host club,
        /// recipient, text, competition data, place and result, and the date and signature lines
        /// at the bottom.
        /// </summary>
        private void DrawCertificatePage(Graphics g, Rectangle bounds, string documentType, string recipient, string club, string clubLocation, string participantClub, string competition, string discipline, string result, string place, string location, string dateText, string leftPath, string rightPath, string signer, string body, string valueClass)
        {
            float logoSize = Math.Min(120f, bounds.Width / 5f);
            using (Image left = LoadCertificateImage(leftPath)) DrawImageFitted(g, left, new RectangleF(bounds.Left, bounds.Top, logoSize, logoSize));
            using (Image right = LoadCertificateImage(rightPath)) DrawImageFitted(g, right, new RectangleF(bounds.Right - logoSize, bounds.Top, logoSize, logoSize));
            float y = bounds.Top + logoSize * 0.35f;
            float textWidth = bounds.Width - 2 * logoSize / 3;
            using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near })
            using (Font title = new Font("Segoe UI", 34, FontStyle.Bold))
            using (Font large = new Font("Segoe UI", 22, FontStyle.Bold))
            using (Font medium = new Font("Segoe UI", 14, FontStyle.Bold))
            using (Font normal = new Font("Segoe UI", 12))
            using (Font small = new Font("Segoe UI", 9))
            {
                Action<string, Font, float> line = delegate(string text, Font font, float gap)
                {
                    if (string.IsNullOrWhiteSpace(text)) return;
                    SizeF size = g.MeasureString(text.Trim(), font, (int)textWidth, center);
                    g.DrawString(text.Trim(), font, Brushes.Black, new RectangleF(bounds.Left + logoSize / 3, y, textWidth, size.Height + 2), center);
                    y += size.Height + gap;
                };
                line(W500Localization.Canonical(documentType), title, 10);
                line(string.Join(" · ", new[] { club, clubLocation }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()), medium, bounds.Height * 0.06f);
                line(recipient, large, 6);
                line(participantClub, normal, bounds.Height * 0.04f);
                line(body, normal, bounds.Height * 0.04f);
                line(competition, medium, 6);
                line(string.Join(" · ", new[] { discipline, W500Localization.T(valueClass ?? "") }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()), normal, bounds.Height * 0.04f);
                line(FormatCertificatePlace(place), large, 6);
                line(string.IsNullOrWhiteSpace(result) ? "" : W500Localization.ProgramText("Ergebnis: ") + result, medium, 0);

                float lineY = bounds.Bottom - 70;
                float half = bounds.Width / 2f - 30;
                g.DrawString(string.Join(", ", new[] { location, dateText }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()), normal, Brushes.Black, new RectangleF(bounds.Left, lineY - 26, half, 24), center);
                g.DrawString(signer ?? "", normal, Brushes.Black, new RectangleF(bounds.Right - half, lineY - 26, half, 24), center);
                g.DrawLine(Pens.Black, bounds.Left, lineY, bounds.Left + half, lineY);
                g.DrawLine(Pens.Black, bounds.Right - half, lineY, bounds.Right, lineY);
                g.DrawString(W500Localization.ProgramText("Ort, Datum"), small, Brushes.Black, new RectangleF(bounds.Left, lineY + 4, half, 20), center);
                g.DrawString(W500Localization.ProgramText("Wettkampfleitung"), small, Brushes.Black, new RectangleF(bounds.Right - half, lineY + 4, half, 20), center);
            }
        }
    }
}
