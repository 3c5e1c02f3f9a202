/*
 * Turns text into report files, checks bundled manuals and manages a user-chosen dashboard logo.
 * Paginate wraps text into pages of at most 46 lines, measured with the same 22-pixel font that
 * Render uses; Render draws one page as a 1240×1754 bitmap with a title and footer; WritePdf
 * renders each page, stores it as a JPEG image in a hand-built PDF and lists every object in a
 * cross-reference table. CSV, PDF and logo writes all go to a uniquely named temporary file that
 * then replaces or becomes the target. Manual lookup checks file size and SHA-256 against a fixed
 * table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Windows.Forms;

namespace SchiesssportManagerW {
    internal static class W1101ReportWriter {
        /// <summary>
        /// Page size in pixels. 1240/1754 ≈ 0.707 is the same ratio as the 595.28×841.89 point A4
        /// MediaBox in WritePdf, so the image fills the page without distortion.
        /// </summary>
        internal const int Width = 1240, Height = 1754;
        /// <summary>
        /// Null becomes an empty cell. A first character of =, +, -, @, tab or CR gets a leading
        /// apostrophe so spreadsheet applications do not read the cell as a formula. Inner quotes
        /// are doubled and the whole value is quoted: =SUM(A1) becomes "'=SUM(A1)" and a"b becomes
        /// "a""b".
        /// </summary>
        internal static string CsvCell(string value) { string s = value ?? ""; if (s.Length > 0 && "=+-@\t\r".IndexOf(s[0]) >= 0) s = "'" + s; return "\"" + s.Replace("\"", "\"\"") + "\""; }
        internal static void WriteCsv(string path, string content) {
            // The temporary file sits next to the target, so File.Replace and File.Move stay
            // inside one folder and volume.
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // UTF8Encoding(true) writes a byte-order mark so spreadsheet programs detect
                // UTF-8.
                File.WriteAllText(temporary, content, new System.Text.UTF8Encoding(true));
                // File.Replace with no backup path overwrites the existing file. After a
                // successful replace or move the temporary name is gone, so the finally block only
                // cleans up after a failure.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Wraps every line to 1080 pixels, the width Render leaves between its 80-pixel margins,
        /// and groups the lines into pages of 46. The bitmap exists only to supply a Graphics for
        /// measuring text. At least one page is always returned, possibly empty.
        /// </summary>
        internal static List<List<string>> Paginate(IEnumerable<string> source) {
            List<List<string>> pages = new List<List<string>>(); List<string> page = new List<string>();
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(Width, Height)) using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) using (var font = new System.Drawing.Font("Segoe UI", 22, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel)) {
                // Each string is split on line feeds after carriage returns are removed. A null
                // entry counts as an empty string, and an empty line still yields one blank output
                // line because the do-while body runs once.
                foreach (string value in source) foreach (string raw in (value ?? "").Replace("\r", "").Split('\n')) {
                    string remaining = raw;
                    do {
                        int length = remaining.Length;
                        // The search runs only when the whole remaining text is too wide;
                        // otherwise length stays at the full remainder and the line is taken as it
                        // is.
                        if (length > 0 && graphics.MeasureString(remaining, font).Width > 1080) {
                            int lower = 1, upper = length;
                            // Binary search for the longest prefix that fits. Rounding middle up
                            // ensures lower = middle always advances: with lower 1 and upper 2,
                            // middle is 2. Lower starts at 1, so at least one character is taken
                            // even if it alone is too wide, and the loop always makes progress.
                            while (lower < upper) { int middle = (lower + upper + 1) / 2; if (graphics.MeasureString(remaining.Substring(0, middle), font).Width <= 1080) lower = middle; else upper = middle - 1; }
                            // Looks backward from the last fitting character for a space. The line
                            // breaks at the space only if the space lies past half the prefix.
                            // Example: a 60-character fit with its last space at 45 gives a
                            // 45-character line, but a space at 20 causes a hard cut at 60 in
                            // mid-word.
                            length = lower; int space = remaining.LastIndexOf(' ', Math.Max(0, length-1), Math.Max(1, length)); if (space > length/2) length = space;
                        }
                        if (page.Count == 46) { pages.Add(page); page = new List<string>(); }
                        page.Add(remaining.Substring(0, length));
                        // TrimStart drops the space at the break and any leading whitespace of the
                        // continuation. A remainder of only whitespace therefore ends the loop
                        // without producing a line.
                        remaining = remaining.Substring(length).TrimStart();
                    } while (remaining.Length > 0);
                }
            }
            // Adds the last partial page. With no input at all it adds one empty page, so
            // WritePdf, which rejects zero pages, still gets a blank page.
            if (page.Count > 0 || pages.Count == 0) pages.Add(page); return pages;
        }
        /// <summary>
        /// Returns a new 24-bit bitmap that the caller must dispose. number and count are the
        /// 1-based page number and the total, printed as "number / count" in the footer.
        /// </summary>
        internal static System.Drawing.Bitmap Render(string title, IList<string> lines, int number, int count) {
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) {
                using (var body = new System.Drawing.Font("Segoe UI", 22, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel)) using (var head = new System.Drawing.Font("Segoe UI", 32, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Pixel)) using (var small = new System.Drawing.Font("Segoe UI", 18, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel))
                using (var navy = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(30,67,100))) {
                    // White background with a 24-pixel navy band across the top edge.
                    graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; graphics.Clear(System.Drawing.Color.White); graphics.FillRectangle(navy, 0,0,Width,24);
                    // The title stays on one line. Text wider than the 1080×52 box is cut with an
                    // ellipsis, and a null title draws nothing.
                    using (var titleFormat = new System.Drawing.StringFormat { Trimming = System.Drawing.StringTrimming.EllipsisCharacter, FormatFlags = System.Drawing.StringFormatFlags.NoWrap }) graphics.DrawString(title ?? "", head, navy, new System.Drawing.RectangleF(80,70,1080,52), titleFormat);
                    // A fixed grey subtitle line, the same on every page.
                    graphics.DrawString("Beispielverlag | beispielverlag.example", small, System.Drawing.Brushes.DimGray, 80, 133);
                    // Lines are drawn without any wrapping or bounds check; Paginate is relied on
                    // to have limited their width and count.
                    float y = 195; foreach (var item in lines) { graphics.DrawString(item, body, System.Drawing.Brushes.Black, 80, y); y += 31; }
                    graphics.DrawLine(System.Drawing.Pens.LightGray, 80,1648,1160,1648);
                    // Each page reads its own local time, so pages of one PDF can show different
                    // minutes.
                    graphics.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture), small, System.Drawing.Brushes.DimGray, 80,1671);
                    string pageText = number.ToString(System.Globalization.CultureInfo.InvariantCulture) + " / " + count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    // Right-aligns the page counter by subtracting its measured width from x =
                    // 1160, the right end of the footer rule.
                    graphics.DrawString(pageText, small, System.Drawing.Brushes.DimGray, 1160-graphics.MeasureString(pageText, small).Width, 1671);
                }
            }
            return bitmap;
        }
        /// <summary>
        /// ASCII encoding suits the PDF syntax written here; characters outside ASCII would turn
        /// into '?'.
        /// </summary>
        static byte[] Bytes(string text){ return System.Text.Encoding.ASCII.GetBytes(text); }
        static void Write(Stream file,string text){byte[] data=Bytes(text);file.Write(data,0,data.Length);}
        /// <summary>
        /// Object layout: 1 is the catalog, 2 the page tree, and page i uses three objects from p =
        /// 3 + 3i: the page, its content stream (p+1) and its JPEG image (p+2). For two pages the
        /// kids are 3 and 6, the objects run 1 to 8 and the xref size is 9.
        /// </summary>
        internal static void WritePdf(string path, string title, IList<List<string>> pages) {
            // Null or empty input throws before any file is created.
            if (pages == null || pages.Count == 0) throw new InvalidDataException("Keine Daten zur Ausgabe vorhanden.");
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // CreateNew fails rather than overwrite if the temporary name already exists. The
                // offsets list starts with a placeholder for object 0, and obj records each offset
                // just before writing. Objects must therefore be written in ascending id order,
                // because the xref entry for an object is taken from its position in the list.
                using (FileStream file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { Write(file,"%PDF-1.4\n"); List<long> offsets=new List<long>{0}; Action<int,string> obj=(id,b)=>{offsets.Add(file.Position);Write(file,id+" 0 obj\n"+b+"\nendobj\n");}; obj(1,"<< /Type /Catalog /Pages 2 0 R >>"); obj(2,"<< /Type /Pages /Count "+pages.Count+" /Kids ["+string.Join(" ",Enumerable.Range(0,pages.Count).Select(x=>(3+x*3)+" 0 R").ToArray())+"] >>");
                    // The content stream's cm matrix stretches the unit-square image to the whole
                    // 595.28×841.89 point page. The image object is written by hand because binary
                    // JPEG data cannot go through the ASCII Write helper; its Length is the exact
                    // JPEG byte count. Each bitmap is rendered, encoded and disposed inside the
                    // loop, so only one page image is held in memory at a time.
                    for(int i=0;i<pages.Count;i++){int p=3+i*3;obj(p,"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.28 841.89] /Resources << /XObject << /PageImage "+(p+2)+" 0 R >> >> /Contents "+(p+1)+" 0 R >>"); string stream="q 595.28 0 0 841.89 0 0 cm /PageImage Do Q\n"; obj(p+1,"<< /Length "+Bytes(stream).Length+" >>\nstream\n"+stream+"endstream"); using(System.Drawing.Bitmap image=Render(title,pages[i],i+1,pages.Count)) using(System.IO.MemoryStream jpeg=new System.IO.MemoryStream()){image.Save(jpeg,System.Drawing.Imaging.ImageFormat.Jpeg);byte[] data=jpeg.ToArray();offsets.Add(file.Position);Write(file,(p+2)+" 0 obj\n<< /Type /XObject /Subtype /Image /Width "+Width+" /Height "+Height+" /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length "+data.Length+" >>\nstream\n");file.Write(data,0,data.Length);Write(file,"\nendstream\nendobj\n");}}
                    // Each xref line is a 10-digit offset, a 5-digit generation and a flag, ending
                    // with space and line feed, which gives 20 bytes. Entry 0 is the free-list
                    // head with generation 65535. Size counts object 0, and startxref gives the
                    // offset of the xref keyword. Flush(true) pushes the data to disk before the
                    // file is moved into place.
                    long xref=file.Position;Write(file,"xref\n0 "+offsets.Count+"\n0000000000 65535 f \n");foreach(long offset in offsets.Skip(1))Write(file,offset.ToString("0000000000",System.Globalization.CultureInfo.InvariantCulture)+" 00000 n \n");Write(file,"trailer\n<< /Size "+offsets.Count+" /Root 1 0 R >>\nstartxref\n"+xref.ToString(System.Globalization.CultureInfo.InvariantCulture)+"\n%%EOF\n"); file.Flush(true); }
                // Runs after the using block has closed the stream, so the temporary file is no
                // longer locked.
                if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
    internal static class W1101Documents {
        /// <summary>
        /// Not computed from the table. 32 = 8 languages × 4 roles, and 968 = 8 × (9 + 17 + 90 +
        /// 5). Editing the table means updating these numbers.
        /// </summary>
        internal const int DocumentCount = 32; internal const int TotalPageCount = 968;
        internal static string DocumentRevisionText { get { return "A02000"; } }
        internal static string OpenDocumentFolderPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DOKUMENTE"); } }
        /// <summary>
        /// True only if every table entry verifies; it stops at the first failure. Each call reads
        /// and hashes every installed manual.
        /// </summary>
        internal static bool HasInstalledDocumentSet { get { foreach (Entry entry in Documents) { string ignoredPath; int ignoredPages; if (!TryGetDocumentPath(entry.Language, entry.Role, out ignoredPath, out ignoredPages)) return false; } return true; } }
        /// <summary>
        /// Expected language, role, file name, exact byte size, page count and lowercase hex
        /// SHA-256 for one manual.
        /// </summary>
        sealed class Entry { internal readonly string Language, Role, FileName, Sha256; internal readonly long Bytes; internal readonly int Pages; internal Entry(string language,string role,string fileName,long bytes,int pages,string sha256){Language=language;Role=role;FileName=fileName;Bytes=bytes;Pages=pages;Sha256=sha256;} }
        /// <summary>
        /// Eight languages with the roles KURZ, STANDARD, KOMPLETT and FLYER each; the lookup takes
        /// the first entry matching both.
        /// </summary>
        static readonly Entry[] Documents = new Entry[] {
            new Entry("DE","KURZ","W-Kurzhandbuch-DE.pdf",176873,9,"87c7ba2e2b4301b3f331d1161f45156c1c6d9e23945cdbc5275d43a9bdb87f52"), new Entry("DE","STANDARD","W-Standardhandbuch-DE.pdf",293185,17,"17b2f9b59a036fcd2a7b497943ba24069e312854e70699bc0f4cda32199e2242"), new Entry("DE","KOMPLETT","W-Kompletthandbuch-DE.pdf",615061,90,"719964c2d897177e25cdf68be235d7e2bb0343d478df06add441771a9356d849"), new Entry("DE","FLYER","W-Flyer-DE.pdf",157067,5,"3469b6b5d8cd5462cd2aca5b14d8c810f1715c43d90f303f561d8a9a2b5f9c9a"),
            new Entry("RU","KURZ","W-Краткое-руководство-RU.pdf",193028,9,"c30acc0176ea0cc8291ec48ffaf5dc4086167be278c6d83605249d622a0bf8ae"), new Entry("RU","STANDARD","W-Стандартное-руководство-RU.pdf",313598,17,"286515c8bb37c58267bea1136b58c21325f271b7a36643fcde2738aa85b819e6"), new Entry("RU","KOMPLETT","W-Полное-руководство-RU.pdf",640320,90,"0b7963ee88534aaf7f71ef4dd0e5e080160bb8e000693475a2ad6ab2957b22ec"), new Entry("RU","FLYER","W-Флаер-RU.pdf",185727,5,"4e219b8233652f73bd337d352b94bb56197a8ab8ef2f1be34f21ee1dab42ba05"),
            new Entry("EN","KURZ","W-Quick-manual-EN.pdf",116947,9,"ac23fd10644a41da6f65c9cc18f2c35aeb64068af7904102856921042f46ad10"), new Entry("EN","STANDARD","W-Standard-manual-EN.pdf",197346,17,"aa4b89caced29a00108f61a85aa365c24fe0a762d7f2104273b3b7f93d3e3e1f"), new Entry("EN","KOMPLETT","W-Complete-manual-EN.pdf",515766,90,"efa487d365fd033abe5c4718e6dcab30fdf9a1f6a62dc10037950dfc2c0a2f43"), new Entry("EN","FLYER","W-Flyer-EN.pdf",83636,5,"0f9011db0a39fe9f77969f0ac439b631600c66026390d7469ed383e678ec8159"),
            new Entry("NL","KURZ","W-Korte-handleiding-NL.pdf",162713,9,"1a94545e1dd1454c3cf7aa4492e02c997574280af93ba1167e095caf0f362c15"), new Entry("NL","STANDARD","W-Standaardhandleiding-NL.pdf",244763,17,"873455592121caea5ac8f0c79893c04bc563120f4932a3666ca5d1af5a747008"), new Entry("NL","KOMPLETT","W-Volledige-handleiding-NL.pdf",565405,90,"c0a4ef91cf02669d8dc2e532a85c2a6d19cc381fee57b7eb4874b18ded793a0c"), new Entry("NL","FLYER","W-Flyer-NL.pdf",142628,5,"fa0b64ba4e489ff0a95f199b4c5be51b748ffbc2c08b17d6dc70e0b2bda3232f"),
            new Entry("FR","KURZ","W-Guide-rapide-FR.pdf",175996,9,"c92d73bc719e8852c012b5ee769b07783b1d5aa96c0ef23a16baf03009773b08"), new Entry("FR","STANDARD","W-Manuel-standard-FR.pdf",283098,17,"8248769f5835d54552599617dc9da1aaaf6cafc6748ba768523b43eb9c8f0012"), new Entry("FR","KOMPLETT","W-Manuel-complet-FR.pdf",607950,90,"f9c51e66b4127ff9497b0b086c0d8e48c1c6b0ed42cedd508d1cb4e9c9ed885e"), new Entry("FR","FLYER","W-Dépliant-FR.pdf",168002,5,"a18efb0b35ff138022cef7e67d3f36a294bb44c5acbc022c3df723498c0a762b"),
            new Entry("ES","KURZ","W-Guía-rápida-ES.pdf",173236,9,"362faf79a2df033d26b1eaee44c9eaede47a6a5be67b712c4f2d43b74dcdaf5f"), new Entry("ES","STANDARD","W-Manual-estándar-ES.pdf",288923,17,"ddd6167c76bbfa68efb5fe5b15b940ab4493984f44523e35bc87b34d866d94b8"), new Entry("ES","KOMPLETT","W-Manual-completo-ES.pdf",614497,90,"b229366fcac3c077fcee6d74bf61603762d93134951458551fe9b87e17bd7398"), new Entry("ES","FLYER","W-Folleto-ES.pdf",165610,5,"661a10793c7e31d5cf613ccd2ece1e546d35bfbef7fbdc1a1db186fd16a97640"),
            new Entry("PT","KURZ","W-Guia-rápido-PT.pdf",176260,9,"8834843afe61d0b6480e7d49fc3cd04859087be7a91031e40c2c0218ffab5ff7"), new Entry("PT","STANDARD","W-Manual-padrão-PT.pdf",291409,17,"5f3655d5b018375f7ae7128ad0603b52e997a0dce9cdd6ffea9cdc7cd894d82c"), new Entry("PT","KOMPLETT","W-Manual-completo-PT.pdf",617540,90,"4452e1d0109e0a74a5a5fc335a6c80db019e3d07df79cfbc1d07fa45ee4a746d"), new Entry("PT","FLYER","W-Folheto-PT.pdf",169475,5,"526a0cf2d1e1542d321feff4ab19f707a7b892e5063a86b976a82597f167416a"),
            new Entry("EL","KURZ","W-Σύντομο-εγχειρίδιο-EL.pdf",197188,9,"a2fd1738982410d6907f9d17b54827f34dbdcf61cd4d29126124ec4888e22df6"), new Entry("EL","STANDARD","W-Τυπικό-εγχειρίδιο-EL.pdf",318953,17,"1b3ec99c4e018ad27bda607047ff34b5ec47d0952b6bb5468f16d9904079be48"), new Entry("EL","KOMPLETT","W-Πλήρες-εγχειρίδιο-EL.pdf",647007,90,"75c56fc7bf6bc8307dcc7cd6b571c527d56bbc443ce00de39d381767fa9b5f79"), new Entry("EL","FLYER","W-Φυλλάδιο-EL.pdf",191955,5,"a4019fbd1a9f88c08aaefbcefc75322b09311976f83e19346356ba173bd4b2df"),
        };
        /// <summary>
        /// A null language becomes DE. The language is trimmed and upper-cased, and anything from
        /// the first dash on is cut, so "en-US" matches EN. KURZANLEITUNG and AUSFUEHRLICH are
        /// aliases for KURZ and KOMPLETT. A null or unknown role, or an unlisted language, returns
        /// false with no fallback.
        /// </summary>
        internal static bool TryGetDocumentPath(string language, string role, out string path, out int pages) {
            path = ""; pages = 0; string lang=(language??"DE").Trim().ToUpperInvariant(); int dash=lang.IndexOf('-'); if(dash>0)lang=lang.Substring(0,dash); string roleKey=(role??"").Trim().ToUpperInvariant(); if(roleKey=="KURZANLEITUNG")roleKey="KURZ"; if(roleKey=="AUSFUEHRLICH")roleKey="KOMPLETT";
            // On every false return, path stays "" and pages stays 0.
            Entry matched=null; foreach(Entry d in Documents) if(d.Language==lang&&d.Role==roleKey){matched=d;break;} if(matched==null)return false;
            // The cheap size check runs before hashing. The hash is built as lowercase hex to
            // match the table and compared ordinally. Only the four listed exception types become
            // false; any other exception propagates.
            try { string candidate=Path.Combine(OpenDocumentFolderPath,matched.Language,matched.FileName); FileInfo info=new FileInfo(candidate); if(!info.Exists || info.Length!=matched.Bytes) return false; string hash; using(FileStream file=new FileStream(candidate,FileMode.Open,FileAccess.Read,FileShare.Read)) using(SHA256 sha=SHA256.Create()){ byte[] raw=sha.ComputeHash(file); System.Text.StringBuilder hex=new System.Text.StringBuilder(raw.Length*2); foreach(byte b in raw)hex.Append(b.ToString("x2",System.Globalization.CultureInfo.InvariantCulture)); hash=hex.ToString(); } if(!string.Equals(hash,matched.Sha256,StringComparison.Ordinal))return false; path=candidate; pages=matched.Pages; return true; } catch(IOException) { return false; } catch(UnauthorizedAccessException) { return false; } catch(System.Security.SecurityException) { return false; } catch(System.Security.Cryptography.CryptographicException) { return false; }
        }
    }

    static class W1102LeftLogo {
        /// <summary>
        /// All three conditions must hold. Choose reads this again after the dialog and after
        /// processing, so a change made meanwhile still blocks the save.
        /// </summary>
        internal static bool CanEdit { get { return !W1703EditionConfig.BaseLeftLogoLocked && !W1703EditionConfig.RequiresClientRole && !W1101LicenseMove.IsDeactivated; } }
        /// <summary>
        /// There is one fixed file name per data subfolder, so a new logo always replaces the
        /// previous one.
        /// </summary>
        internal static string UserLogoPath(string dataSubfolder) { return Path.Combine(W1703DataSeparation.DataRoot(dataSubfolder), "dashboard-left-logo.png"); }
        /// <summary>
        /// The user's logo is used only if it exists and the left logo is not locked. Otherwise the
        /// default file name is resolved against the application folder without checking that it
        /// exists, and "" means no logo.
        /// </summary>
        internal static string Resolve(string dataSubfolder, string defaultFile) {
            string userPath=UserLogoPath(dataSubfolder);
            if (!W1703EditionConfig.BaseLeftLogoLocked && File.Exists(userPath)) return userPath;
            if (!string.IsNullOrWhiteSpace(defaultFile)) return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, defaultFile);
            return "";
        }
        /// <summary>
        /// Returns true only when a new logo file has been stored.
        /// </summary>
        internal static bool Choose(IWin32Window owner, string dataSubfolder) {
            if (!CanEdit) return false;
            // A cancelled dialog or a lock that appears while the dialog is open returns false.
            using (OpenFileDialog open=new OpenFileDialog{Title=T("Select"),Filter=T("Images")+" (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"}) if (open.ShowDialog(owner)!=DialogResult.OK || !CanEdit) return false; else {
                string destination=UserLogoPath(dataSubfolder);
                // A unique temporary name in the destination folder; the existing logo is only
                // touched by the Replace or Move below.
                string temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";
                try {
                    W1810LogoTransparency.SaveProcessedLogo(open.FileName,temporary,dataSubfolder,"Dashboard-linkes-Verbandslogo");
                    if (!CanEdit) return false;
                    if (File.Exists(destination)) File.Replace(temporary,destination,null); else File.Move(temporary,destination);
                    return true;
                } catch { MessageBox.Show(owner,T("SaveError"),T("Tooltip"),MessageBoxButtons.OK,MessageBoxIcon.Warning); return false; }
                finally { try { if(File.Exists(temporary)) File.Delete(temporary); } catch {} }
            }
        }
        /// <summary>
        /// Also returns true when no user logo existed. An error from File.Delete propagates to the
        /// caller.
        /// </summary>
        internal static bool Remove(string dataSubfolder) { if(!CanEdit) return false; string destination=UserLogoPath(dataSubfolder); if(File.Exists(destination))File.Delete(destination); return true; }
        /// <summary>
        /// Maps the language code to a column: de 0, ru 1, en 2, nl 3, fr 4, es 5, pt 6, el 7. Any
        /// other code falls back to German. Example: " EN" trims and lowercases to "en" and picks
        /// column 2. An unknown key throws KeyNotFoundException.
        /// </summary>
        internal static string T(string key) { string language=(W500Localization.CurrentLanguage??"de").Trim().ToLowerInvariant(); int ordinal=language=="ru"?1:(language=="en"?2:(language=="nl"?3:(language=="fr"?4:(language=="es"?5:(language=="pt"?6:(language=="el"?7:0)))))); return Words[key][ordinal]; }
        /// <summary>
        /// Every array must list eight texts in T's column order; adding a language means adding a
        /// column to every entry and a case in T.
        /// </summary>
        static readonly Dictionary<string,string[]> Words=new Dictionary<string,string[]>{
            {"ManageLogos",new[]{"Logos verwalten","Управление логотипами","Manage logos","Logo’s beheren","Gérer les logos","Gestionar logotipos","Gerir logótipos","Διαχείριση λογοτύπων"}},
            {"ManageLeft",new[]{"Linkes Logo verwalten","Управление левым логотипом","Manage left logo","Linker logo beheren","Gérer le logo gauche","Gestionar el logotipo izquierdo","Gerir o logótipo esquerdo","Διαχείριση αριστερού λογοτύπου"}},
            {"ManagePrompt",new[]{"Ja: neues linkes Logo auswählen.\r\nNein: vorhandenes linkes Logo entfernen.\r\nAbbrechen: nichts ändern.","Да: выбрать новый левый логотип.\r\nНет: удалить текущий левый логотип.\r\nОтмена: ничего не менять.","Yes: select a new left logo.\r\nNo: remove the current left logo.\r\nCancel: make no changes.","Ja: een nieuw linker logo kiezen.\r\nNee: het huidige linker logo verwijderen.\r\nAnnuleren: niets wijzigen.","Oui : choisir un nouveau logo gauche.\r\nNon : retirer le logo gauche actuel.\r\nAnnuler : ne rien modifier.","Sí: seleccionar un nuevo logotipo izquierdo.\r\nNo: quitar el logotipo izquierdo actual.\r\nCancelar: no cambiar nada.","Sim: selecionar um novo logótipo esquerdo.\r\nNão: remover o logótipo esquerdo atual.\r\nCancelar: não alterar nada.","Ναι: επιλογή νέου αριστερού λογοτύπου.\r\nΌχι: αφαίρεση του τρέχοντος αριστερού λογοτύπου.\r\nΆκυρο: καμία αλλαγή."}},
            {"Locked",new[]{"Das linke Logo kann an diesem Arbeitsplatz derzeit nicht geändert werden.","На этом рабочем месте сейчас нельзя изменить левый логотип.","The left logo cannot currently be changed on this workstation.","Het linker logo kan momenteel niet op deze werkplek worden gewijzigd.","Le logo gauche ne peut pas être modifié actuellement sur ce poste.","Actualmente no se puede cambiar el logotipo izquierdo en este puesto.","De momento, o logótipo esquerdo não pode ser alterado neste posto.","Το αριστερό λογότυπο δεν μπορεί προς το παρόν να αλλάξει σε αυτόν τον σταθμό εργασίας."}},
            {"Saved",new[]{"Das linke Logo wurde gespeichert. Es wird nach dem Neustart angezeigt.","Левый логотип сохранён. Он появится после перезапуска.","The left logo has been saved. It will appear after restarting.","Het linker logo is opgeslagen. Het wordt na het opnieuw starten weergegeven.","Le logo gauche a été enregistré. Il sera affiché après le redémarrage.","Se ha guardado el logotipo izquierdo. Se mostrará después de reiniciar.","O logótipo esquerdo foi guardado. Será apresentado após reiniciar.","Το αριστερό λογότυπο αποθηκεύτηκε. Θα εμφανιστεί μετά την επανεκκίνηση."}},
            {"Removed",new[]{"Das linke Logo wurde entfernt. Die Position bleibt frei editierbar.","Левый логотип удалён. Позицию можно использовать для нового логотипа.","The left logo has been removed. The position remains editable.","Het linker logo is verwijderd. De positie blijft bewerkbaar.","Le logo gauche a été retiré. Son emplacement reste modifiable.","Se ha quitado el logotipo izquierdo. La posición sigue siendo editable.","O logótipo esquerdo foi removido. A posição continua editável.","Το αριστερό λογότυπο αφαιρέθηκε. Η θέση παραμένει επεξεργάσιμη."}},
            {"Select",new[]{"Linkes Verbandslogo auswählen","Выбрать логотип федерации слева","Select left federation logo","Linker bondslogo kiezen","Choisir le logo de la fédération à gauche","Seleccionar el logotipo izquierdo de la federación","Selecionar o logótipo da federação à esquerda","Επιλογή αριστερού λογοτύπου ομοσπονδίας"}},
            {"Remove",new[]{"Linkes Verbandslogo entfernen","Удалить логотип федерации слева","Remove left federation logo","Linker bondslogo verwijderen","Retirer le logo de la fédération à gauche","Quitar el logotipo izquierdo de la federación","Remover o logótipo da federação à esquerda","Αφαίρεση αριστερού λογοτύπου ομοσπονδίας"}},
            {"Tooltip",new[]{"Verbandslogo","Логотип федерации","Federation logo","Bondslogo","Logo de la fédération","Logotipo de la federación","Logótipo da federação","Λογότυπο ομοσπονδίας"}},
            {"Images",new[]{"Bilddateien","Файлы изображений","Image files","Afbeeldingsbestanden","Fichiers image","Archivos de imagen","Ficheiros de imagem","Αρχεία εικόνας"}},
            {"SaveError",new[]{"Das Verbandslogo konnte nicht gespeichert werden. Bitte eine lesbare Bilddatei wählen und den Datenordner prüfen.","Не удалось сохранить логотип федерации. Выберите читаемый файл изображения и проверьте папку данных.","The federation logo could not be saved. Select a readable image file and check the data folder.","Het bondslogo kon niet worden opgeslagen. Kies een leesbaar afbeeldingsbestand en controleer de gegevensmap.","Le logo de la fédération n’a pas pu être enregistré. Choisissez un fichier image lisible et vérifiez le dossier des données.","No se pudo guardar el logotipo de la federación. Seleccione un archivo de imagen legible y compruebe la carpeta de datos.","Não foi possível guardar o logótipo da federação. Selecione um ficheiro de imagem legível e verifique a pasta de dados.","Δεν ήταν δυνατή η αποθήκευση του λογοτύπου της ομοσπονδίας. Επιλέξτε ένα αναγνώσιμο αρχείο εικόνας και ελέγξτε τον φάκελο δεδομένων."}}
        };
    }
}
