/*
 * Produces single-page A4 PDF letters (invitation and reminder) and an internal dispatch report
 * for a competition campaign, writing the PDF bytes by hand. Each of the three public methods
 * assembles a list of text lines and passes it to WriteDocument. WriteDocument wraps lines to 88
 * characters and puts a header band, an optional logo, a summary box of campaign details and the
 * body into a content stream. BuildPdf then lays out the fixed set of numbered objects, records
 * each byte offset and writes the cross-reference table and trailer. All text is encoded as
 * Windows-1252 to match the WinAnsiEncoding fonts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SchiesssportManagerW
{
    internal static class W2007PdfWriter
    {
        /// <summary>
        /// Windows-1252 bytes line up with the WinAnsiEncoding declared for both fonts, so
        /// characters such as ü and ß print correctly.
        /// </summary>
        private static readonly Encoding PdfEncoding = Encoding.GetEncoding(1252);

        public static void WriteInvitation(string path, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, Image logo)
        {
            var lines = new List<string> { W2007Text.T("Sehr geehrte Damen und Herren,"), "" };
            // Custom invitation text has its tokens filled in and is split on line feeds after
            // carriage returns are removed; otherwise a fixed two-paragraph text is used.
            if (!string.IsNullOrWhiteSpace(campaign.InvitationText))
                lines.AddRange(ReplaceTokens(campaign.InvitationText, campaign, recipient).Replace("\r", "").Split('\n'));
            else
            {
                lines.Add(W2007Text.T("hiermit laden wir Ihren Verein herzlich zu unserem Wettkampf ein."));
                lines.Add("");
                lines.Add(W2007Text.T("Wir bitten um Rückmeldung bis zum angegebenen Meldeschluss."));
            }
            lines.Add("");
            lines.Add(W2007Text.T("Mit sportlichen Grüßen"));
            lines.Add(campaign.HostClub ?? "");
            // A null recipient gives an empty addressee, which makes WriteDocument skip the An:
            // line.
            WriteDocument(path, W2007Text.T("Einladung") + " – " + campaign.CompetitionName, campaign, recipient == null ? "" : recipient.ClubName, lines, logo);
        }

        /// <summary>
        /// The reminder text is fixed; only the competition name and deadline tokens vary.
        /// </summary>
        public static void WriteReminder(string path, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient, Image logo)
        {
            var lines = new List<string>
            {
                W2007Text.T("Sehr geehrte Damen und Herren,"), "",
                ReplaceTokens(W2007Text.T("zu unserer Einladung für {Wettkampf} liegt uns noch keine Rückmeldung vor."), campaign, recipient),
                ReplaceTokens(W2007Text.T("Bitte teilen Sie uns bis {Meldeschluss} mit, ob Ihr Verein teilnimmt."), campaign, recipient),
                "", W2007Text.T("Mit sportlichen Grüßen"), campaign.HostClub ?? ""
            };
            WriteDocument(path, W2007Text.T("Erinnerung") + " – " + campaign.CompetitionName, campaign, recipient == null ? "" : recipient.ClubName, lines, logo);
        }

        public static void WriteReport(string path, InvitationCampaignRecord campaign)
        {
            var lines = new List<string>
            {
                W2007Text.T("Wettkampf") + ": " + campaign.CompetitionName,
                W2007Text.T("Termin") + ": " + campaign.CompetitionDate.ToString("dd.MM.yyyy") + " " + campaign.StartTime,
                W2007Text.T("Versandart") + ": " + campaign.OutputMode,
                W2007Text.T("Erstellt") + ": " + campaign.CreatedAt.ToString("dd.MM.yyyy HH:mm"), ""
            };
            // Recipients are listed by club name; reminder status and error are appended only when
            // not blank, and the report gets no logo.
            foreach (var item in campaign.Recipients.OrderBy(x => x.ClubName))
                lines.Add(item.ClubName + " | " + item.Email + " | " + W2007Text.T("Versand") + ": " + W2007Text.T(item.DispatchStatus) + " | " + W2007Text.T("Antwort") + ": " + W2007Text.T(item.ResponseStatus) + (string.IsNullOrWhiteSpace(item.ReminderStatus) ? "" : " | " + W2007Text.T(item.ReminderStatus)) + (string.IsNullOrWhiteSpace(item.Error) ? "" : " | " + item.Error));
            WriteDocument(path, W2007Text.T("Interne Versandübersicht"), campaign, "", lines, null);
        }

        private static void WriteDocument(string path, string title, InvitationCampaignRecord campaign, string addressee, IEnumerable<string> sourceLines, Image logo)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var lines = new List<string>();
            // Each source line may turn into several wrapped lines; null lines become one empty
            // line, which keeps blank paragraph gaps.
            foreach (var line in sourceLines ?? new string[0])
                lines.AddRange(Wrap(line ?? "", 88));
            byte[] imageBytes = null;
            int imageWidth = 0, imageHeight = 0;
            if (logo != null)
            {
                // The logo is flattened onto white in a 24-bit RGB bitmap and saved as JPEG
                // because the image object is declared as DCTDecode DeviceRGB with no alpha;
                // transparent areas therefore appear white.
                using (var clean = new Bitmap(logo.Width, logo.Height, PixelFormat.Format24bppRgb))
                {
                    using (Graphics graphics = Graphics.FromImage(clean)) { graphics.Clear(Color.White); graphics.DrawImage(logo, 0, 0, clean.Width, clean.Height); }
                    using (var im = new MemoryStream()) { clean.Save(im, ImageFormat.Jpeg); imageBytes = im.ToArray(); }
                    imageWidth = clean.Width; imageHeight = clean.Height;
                }
            }
            using (var buffer = new MemoryStream())
            {
                // Fills a dark band across the full 595-point width from y 752 up to the page top
                // at 842; the title and host club are drawn inside it in white.
                Write(buffer, "0.12 0.25 0.38 rg 0 752 595 90 re f\n");
                Text(buffer, 34, 799, 18, title, true, true);
                Text(buffer, 34, 775, 10, campaign.HostClub ?? "", false, true);
                // Scales the image to 82 by 62 points at 478,768 inside the band; /Im1 resolves
                // because BuildPdf adds the XObject for the same imageBytes.
                if (imageBytes != null) Write(buffer, "q 82 0 0 62 478 768 cm /Im1 Do Q\n");
                Write(buffer, "0.15 0.15 0.15 rg\n");
                float y = 722;
                // y is the baseline of the next line and falls as text is drawn, since PDF
                // coordinates grow upward from the bottom of the page.
                if (!string.IsNullOrWhiteSpace(addressee)) { Text(buffer, 42, y, 11, W2007Text.T("An") + ": " + addressee, true); y -= 30; }
                var summary = new[] { W2007Text.T("Wettkampf") + ": " + campaign.CompetitionName, W2007Text.T("Termin") + ": " + campaign.CompetitionDate.ToString("dd.MM.yyyy") + (string.IsNullOrWhiteSpace(campaign.StartTime) ? "" : ", " + campaign.StartTime), W2007Text.T("Ort") + ": " + campaign.Venue + (string.IsNullOrWhiteSpace(campaign.VenueAddress) ? "" : ", " + campaign.VenueAddress), W2007Text.T("Disziplinen") + ": " + campaign.DisciplinesText, W2007Text.T("Startgeld") + ": " + campaign.EntryFee, W2007Text.T("Zahlung") + ": " + campaign.PaymentDetails, W2007Text.T("Meldeschluss") + ": " + campaign.Deadline.ToString("dd.MM.yyyy"), W2007Text.T("Kontakt") + ": " + campaign.ContactName + (string.IsNullOrWhiteSpace(campaign.ReplyToEmail) ? "" : " – " + campaign.ReplyToEmail) };
                // The box spans y - 126 to y + 16. Example: with an addressee, y is 692, so the
                // box covers 566 to 708, and eight unwrapped summary lines at 17 points each use
                // 136 points.
                Write(buffer, "0.92 0.95 0.97 rg 34 " + (y - 126).ToString("0", CultureInfo.InvariantCulture) + " 527 142 re f\n0.15 0.15 0.15 rg\n");
                foreach (var line in summary)
                    foreach (var part in Wrap(line, 88)) { Text(buffer, 44, y, 10, part); y -= 17; }
                y -= 22;
                foreach (var line in lines)
                {
                    // Only one page is produced, so body lines that would fall below y 55 are not
                    // drawn, which keeps them clear of the footer at y 24.
                    if (y < 55) break;
                    Text(buffer, 42, y, 10, line);
                    y -= 16;
                }
                Text(buffer, 34, 24, 8, W2007Text.T("Schießsport-Manager W · W-1.1.3.1 · erstellt am ") + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
                BuildPdf(path, buffer.ToArray(), imageBytes, imageWidth, imageHeight);
            }
        }

        /// <summary>
        /// Object numbers are the list position plus one, and the hard-coded references rely on
        /// this order: 1 catalog, 2 page tree, 3 page, 4 font F1, 5 content stream, 6 bold font F2
        /// and, only with an image, 7 the logo.
        /// </summary>
        private static void BuildPdf(string path, byte[] content, byte[] image, int imageWidth, int imageHeight)
        {
            var objects = new List<byte[]>();
            objects.Add(Bytes("<< /Type /Catalog /Pages 2 0 R >>"));
            objects.Add(Bytes("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"));
            var resources = "<< /Font << /F1 4 0 R /F2 6 0 R >>" + (image == null ? "" : " /XObject << /Im1 7 0 R >>") + " >>";
            objects.Add(Bytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources " + resources + " /Contents 5 0 R >>"));
            objects.Add(Bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            objects.Add(StreamObject("<< /Length " + content.Length.ToString(CultureInfo.InvariantCulture) + " >>", content));
            objects.Add(Bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
            if (image != null) objects.Add(StreamObject("<< /Type /XObject /Subtype /Image /Width " + imageWidth.ToString(CultureInfo.InvariantCulture) + " /Height " + imageHeight.ToString(CultureInfo.InvariantCulture) + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + image.Length.ToString(CultureInfo.InvariantCulture) + " >>", image));
            using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Write(file, "%PDF-1.4\n%âãÏÓ\n");
                // The leading 0 fills the slot of the free entry for object 0, so offsets[i]
                // belongs to object i.
                var offsets = new List<long> { 0 };
                for (int i = 0; i < objects.Count; i++)
                {
                    offsets.Add(file.Position);
                    Write(file, (i + 1).ToString(CultureInfo.InvariantCulture) + " 0 obj\n");
                    file.Write(objects[i], 0, objects[i].Length);
                    Write(file, "\nendobj\n");
                }
                // startxref must point at this byte offset, where the xref keyword begins.
                long start = file.Position;
                Write(file, "xref\n0 " + (objects.Count + 1).ToString(CultureInfo.InvariantCulture) + "\n0000000000 65535 f \n");
                // Each entry is a ten-digit offset, a generation number and a flag, 20 bytes
                // including the trailing space and line feed.
                for (int i = 1; i < offsets.Count; i++) Write(file, offsets[i].ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
                Write(file, "trailer\n<< /Size " + (objects.Count + 1).ToString(CultureInfo.InvariantCulture) + " /Root 1 0 R >>\nstartxref\n" + start.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
            }
        }

        /// <summary>
        /// The Length the callers write counts only the payload bytes, not the line feeds around
        /// them.
        /// </summary>
        private static byte[] StreamObject(string dictionary, byte[] stream)
        {
            using (var memory = new MemoryStream()) { Write(memory, dictionary + "\nstream\n"); memory.Write(stream, 0, stream.Length); Write(memory, "\nendstream"); return memory.ToArray(); }
        }
        private static byte[] Bytes(string text) { return PdfEncoding.GetBytes(text ?? ""); }
        private static void Write(Stream stream, string text) { var data = Bytes(text); stream.Write(data, 0, data.Length); }
        private static void Text(Stream stream, float x, float y, float size, string value, bool bold = false, bool white = false)
        {
            // Backslashes are escaped first so the backslashes added before parentheses are not
            // doubled again.
            string escaped = (value ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            // Each call resets the fill colour (white for the header, near-black otherwise) and
            // selects F2 for bold or F1 for regular text; numbers are formatted invariantly so no
            // decimal comma appears.
            Write(stream, (white ? "1 1 1 rg\n" : "0.12 0.12 0.12 rg\n") + "BT /" + (bold ? "F2" : "F1") + " " + size.ToString("0.##", CultureInfo.InvariantCulture) + " Tf " + x.ToString("0.##", CultureInfo.InvariantCulture) + " " + y.ToString("0.##", CultureInfo.InvariantCulture) + " Td (" + escaped + ") Tj ET\n");
        }
        /// <summary>
        /// Greedy word wrap: a word moves to a new line when adding it plus a space would exceed
        /// the limit, and a single word longer than the limit stays whole. Example at 88: a line
        /// holding 3 characters plus an 85-character word would need 89, so the word starts a new
        /// line. Empty or whitespace-only text yields one empty line.
        /// </summary>
        private static IEnumerable<string> Wrap(string text, int length)
        {
            if (string.IsNullOrEmpty(text)) return new[] { "" };
            var result = new List<string>();
            var current = new StringBuilder();
            foreach (var word in text.Replace("\r"," ").Replace("\n"," ").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (current.Length > 0 && current.Length + 1 + word.Length > length) { result.Add(current.ToString()); current.Clear(); }
                if (current.Length > 0) current.Append(' ');
                current.Append(word);
            }
            if (current.Length > 0) result.Add(current.ToString());
            return result.Count == 0 ? new[] { "" } : result.ToArray();
        }
        /// <summary>
        /// Replaces the supported placeholders; a missing recipient or campaign, null fields and an
        /// unset deadline (DateTime.MinValue) all give empty text.
        /// </summary>
        private static string ReplaceTokens(string value, InvitationCampaignRecord campaign, InvitationRecipientRecord recipient)
        {
            return (value ?? "")
                .Replace("{Verein}", recipient == null ? "" : recipient.ClubName ?? "")
                .Replace("{Wettkampf}", campaign == null ? "" : campaign.CompetitionName ?? "")
                .Replace("{Meldeschluss}", campaign == null || campaign.Deadline == DateTime.MinValue ? "" : campaign.Deadline.ToString("dd.MM.yyyy"))
                .Replace("{Veranstalter}", campaign == null ? "" : campaign.HostClub ?? "")
                .Replace("{Ort}", campaign == null ? "" : campaign.Venue ?? "");
        }
    }
}
