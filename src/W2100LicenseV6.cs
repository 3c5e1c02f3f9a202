/*
 * Checks a signed, line-based license text and turns it into an activation state, and builds a
 * dialog for getting program updates. TryParseAndVerify runs cheap size, encoding and line-ending
 * checks first, then the field formats, then the decoding of the Base64 personal fields and PNG
 * logos. The signature over the first 34 lines is checked last, before the state is built. Every
 * failure goes through Reject, so the caller gets either a valid state or the inactive one
 * together with a single German message. The PNG chunk walker, with its own CRC-32, also guards
 * EncodeLogo when logos are written. ChooseLocal returns true only when its optional Local button
 * closed the dialog.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SchiesssportManagerW
{
    // Persönliche W-Lizenzdatei BS-LIZENZ-6.
    internal static class W2100LicenseV6
    {
        internal const string Format = "BS-LIZENZ-6";
        /// <summary>
        /// Caps both the character count and the strict UTF-8 byte count of the whole text; 1024 *
        /// 1024 = 1,048,576.
        /// </summary>
        internal const int MaximumBytes = 1024 * 1024;
        /// <summary>
        /// TryValidateLogo uses this twice: as the cap on the decoded PNG size and as the upper
        /// bound for one chunk length before that length is cast to int.
        /// </summary>
        internal const int MaximumLogoBytes = 256 * 1024;
        internal static bool TryParseAndVerify(string text, out W6320ActivationState state, out string error)
        {
            // State starts inactive, so every early return leaves the caller with an inactive
            // state.
            state = W6320ActivationState.Inactive();
            error = string.Empty;
            if (String.IsNullOrEmpty(text) || text.Length > MaximumBytes)
            {
                return Reject(out error, "Die W-Lizenzdatei ist leer oder zu gross.");
            }
            try
            {
                // The character check above can pass while the UTF-8 size is too big: 600,000 'ä'
                // characters take 1,200,000 bytes. The strict encoder throws on an unpaired
                // surrogate, which is caught below.
                if (Utf8.GetByteCount(text) > MaximumBytes)
                {
                    return Reject(out error, "Die W-Lizenzdatei ist groesser als 1 MiB.");
                }
            }
            catch (EncoderFallbackException)
            {
                return Reject(out error, "Die W-Lizenzdatei enthaelt ungueltigen Unicode.");
            }
            // No BOM, no CR, and exactly one final LF; "A=1\n\n" is refused because the doubled LF
            // would leave an empty last line.
            if (text[0] == '\uFEFF' || text.IndexOf('\r') >= 0 || !text.EndsWith("\n", StringComparison.Ordinal) || text.EndsWith("\n\n", StringComparison.Ordinal))
            {
                return Reject(out error, "Die W-Lizenzdatei benoetigt UTF-8 ohne BOM und die originalen LF-Zeilenenden.");
            }
            foreach (char c in text)
            {
                // Char.IsControl also matches tab and CR, so LF is the only control character
                // allowed in the raw text.
                if (Char.IsControl(c) && c != '\n')
                {
                    return Reject(out error, "Die W-Lizenzdatei enthaelt unzulaessige Steuerzeichen.");
                }
            }
            // Dropping the final LF before splitting gives one entry per field line, so the 35
            // lines pair one to one with Keys.
            string[] lines = text.Substring(0, text.Length - 1).Split(new char[] { '\n' });
            if (lines.Length != Keys.Length)
            {
                return Reject(out error, "Die W-Lizenzdatei besitzt nicht die erwarteten 35 Felder.");
            }
            string[] fields = new string[Keys.Length];
            for (int i = 0; i < Keys.Length; i++)
            {
                string prefix = Keys[i] + "=";
                // Line i must carry Keys[i] exactly, so correctly named fields in another order
                // still fail.
                if (!lines[i].StartsWith(prefix, StringComparison.Ordinal))
                {
                    return Reject(out error, "Feldname oder Feldreihenfolge der W-Lizenzdatei ist ungueltig.");
                }
                fields[i] = lines[i].Substring(prefix.Length);
                // Trim strips leading and trailing whitespace, so " W" fails here while an empty
                // value still passes.
                if (!String.Equals(fields[i], fields[i].Trim(), StringComparison.Ordinal))
                {
                    return Reject(out error, "Ein Lizenzfeld enthaelt unzulaessige Rand-Leerzeichen.");
                }
            }
            if (fields[0] != Format || fields[1] != "W")
            {
                return Reject(out error, "Diese signierte Lizenz gehoert nicht zum Produkt W.");
            }
            if (!W1703EditionConfig.AllowsWliz3Activation)
            {
                return Reject(out error, "Diese W-Ausgabe nimmt keine personalisierte W-Lizenz an.");
            }
            if (!Regex.IsMatch(fields[2], @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z", RegexOptions.CultureInvariant) ||
                !Regex.IsMatch(fields[3], @"\AA[0-9]{5,10}\z", RegexOptions.CultureInvariant))
            {
                return Reject(out error, "Die signierte Version oder Baukennung ist ungueltig.");
            }
            // Fixed values for ROLE, SHOOTER_ID, LICENSE_TYPE, SERVER_PERMISSION and
            // SIGNATURE_ALGORITHM, addressed by their position in Keys.
            if (fields[4] != "MAIN" || fields[6] != "-" || fields[27] != "VOLLVERSION" ||
                fields[29] != "1" || fields[33] != "RSA-SHA256")
            {
                return Reject(out error, "Die W-Lizenz enthaelt ungueltige Produkt-, Rollen- oder Vollversionsrechte.");
            }
            if (!W6320Activation.IsCanonicalInstallationId(fields[5]) ||
                !IsIdentifier(fields[7]) || !IsIdentifier(fields[8]))
            {
                return Reject(out error, "Die signierte Installations-, Lizenz- oder Kundenkennung ist ungueltig.");
            }
            int additionalWorkstations;
            // NumberStyles.None rules out signs and whitespace. The round-trip comparison rejects
            // leading zeros: "05" parses to 5 but prints as "5".
            if (!Int32.TryParse(fields[28], NumberStyles.None, CultureInfo.InvariantCulture, out additionalWorkstations) ||
                additionalWorkstations < 0 || additionalWorkstations > 10 ||
                fields[28] != additionalWorkstations.ToString(CultureInfo.InvariantCulture))
            {
                return Reject(out error, "Die signierte Arbeitsplatzanzahl muss zwischen 0 und 10 liegen.");
            }
            DateTime issuedUtc;
            // VALID_FROM_UTC must equal ISSUED_UTC character for character, and VALID_UNTIL_UTC
            // must be "-", as required for the unlimited full version.
            if (!W6320Activation.TryParseCanonicalUtc(fields[32], out issuedUtc) || fields[30] != fields[32] || fields[31] != "-")
            {
                return Reject(out error, "Die unbefristete W-Vollversion besitzt ungueltige Zeitangaben.");
            }
            // An issue time up to ten minutes ahead of the local UTC clock is still accepted.
            if (issuedUtc > DateTime.UtcNow.AddMinutes(10.0))
            {
                return Reject(out error, "Der Ausstellungszeitpunkt der W-Lizenz liegt unzulaessig in der Zukunft.");
            }
            // plain[i] comes from field 9 + i, so plain[0] is FIRST_NAME, plain[2] is FULL_NAME
            // and plain[8] is ORGANIZATION_NAME. Each field gets the limit at the same position in
            // PersonalMaximums.
            string[] plain = new string[PersonalMaximums.Length];
            for (int i = 0; i < plain.Length; i++)
            {
                if (!TryDecodeText(fields[9 + i], PersonalMaximums[i], out plain[i]))
                {
                    return Reject(out error, "Die signierten Personen- oder Vereinsangaben sind nicht kanonisch UTF-8/Base64-codiert.");
                }
            }
            // Vor- und Nachname sind nur bei leerem OrganizationName Pflicht.
            if (plain[8].Length == 0 && (plain[0].Length == 0 || plain[1].Length == 0) ||
                plain[2] != (plain[0] + " " + plain[1]).Trim())
            {
                return Reject(out error, "Der signierte Lizenzinhaber oder vollstaendige Name ist ungueltig.");
            }
            if (fields[21] != "EDITABLE" || fields[22] != "EDITABLE" || fields[23] != "FIXED" || fields[24] != "LICENSE_FIXED")
            {
                return Reject(out error, "Die signierten Bearbeitungsregeln der W-Lizenz sind ungueltig.");
            }
            byte[] leftLogo, rightLogo;
            // TryDecodeLogo has already written the error, so this path returns false without
            // Reject. An empty logo field yields an empty array and passes.
            if (!TryDecodeLogo(fields[25], out leftLogo, out error) || !TryDecodeLogo(fields[26], out rightLogo, out error))
            {
                return false;
            }
            byte[] signature;
            try { signature = Convert.FromBase64String(fields[34]); }
            catch (FormatException) { return Reject(out error, "Die W-Lizenzsignatur ist kein gueltiges Base64."); }
            // 384 bytes is 3072 bits. The re-encoding must reproduce the field exactly, so Base64
            // with whitespace or other non-canonical forms is refused.
            if (signature.Length != 384 || Convert.ToBase64String(signature) != fields[34])
            {
                return Reject(out error, "Die W-Lizenzsignatur ist nicht kanonisch RSA-3072.");
            }
            string signedText = String.Join("\n", lines, 0, Keys.Length - 1);
            if (!W6320Activation.VerifySignature(Utf8.GetBytes(signedText), signature, false))
            {
                return Reject(out error, "Die digitale Signatur der W-Lizenz ist ungueltig.");
            }
            W2000LicensedIdentity identity = new W2000LicensedIdentity(
                fields, plain, issuedUtc, Format,
                fields[21], fields[22], fields[23], fields[24], leftLogo, rightLogo);
            // Address joins the street and "postal city" with LF, then trims. With an empty
            // street, "\n12345 Ort" becomes "12345 Ort", since Trim also removes LF. SourceText
            // keeps the exact input.
            state = new W6320ActivationState
            {
                IsValid = true,
                LicenseFormat = Format,
                PersonalIdentity = identity,
                PackageChannel = "W-DEMO-NEUGENERATION",
                SourceCustomerId = "W-DEMO-NEUGENERATION",
                CustomerId = identity.CustomerId,
                LicenseId = identity.LicenseId,
                TargetW1InstallationId = identity.InstallationId,
                Edition = "Vollversion",
                IssuedUtc = issuedUtc,
                FullVersion = true,
                AdditionalWorkstations = additionalWorkstations,
                ClubName = identity.OrganizationName,
                Address = (identity.Street + "\n" + (identity.PostalCode + " " + identity.City).Trim()).Trim(),
                ContactPerson = identity.FullName,
                DataSubfolder = "DATEN",
                SignedDataSubfolder = String.Empty,
                SourceText = text
            };
            return true;
        }
        /// <summary>
        /// Counterpart of TryDecodeLogo: a null or empty logo becomes the empty string the parser
        /// accepts, while a non-empty invalid PNG throws instead of returning false.
        /// </summary>
        internal static string EncodeLogo(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return String.Empty;
            }
            string message;
            if (!TryValidateLogo(bytes, out message))
            {
                throw new InvalidDataException(message);
            }
            return Convert.ToBase64String(bytes);
        }
        internal static bool TryDecodeLogo(string encoded, out byte[] bytes, out string error)
        {
            bytes = new byte[0];
            error = String.Empty;
            if (encoded == String.Empty)
            {
                return true;
            }
            // 256 KiB ergeben bis zu 349.528 Zeichen ohne Zeilenumbrüche.
            if (encoded == null || encoded.Length > 349528)
            {
                return Reject(out error, "Ein Lizenzlogo ist groesser als 256 KiB.");
            }
            try
            {
                byte[] decoded = Convert.FromBase64String(encoded);
                // Convert.FromBase64String tolerates whitespace, so comparing the re-encoded bytes
                // with the input rejects anything but the single canonical encoding.
                if (Convert.ToBase64String(decoded) != encoded)
                {
                    return Reject(out error, "Ein Lizenzlogo ist nicht kanonisch Base64-codiert.");
                }
                if (!TryValidateLogo(decoded, out error))
                {
                    return false;
                }
                bytes = decoded;
                return true;
            }
            catch (FormatException) { return Reject(out error, "Ein Lizenzlogo ist kein gueltiges Base64."); }
        }
        internal static bool TryValidateLogo(byte[] bytes, out string error)
        {
            error = String.Empty;
            // 45 bytes is the least room for the 8-byte signature, a 25-byte IHDR chunk and a
            // 12-byte IEND chunk.
            if (bytes == null || bytes.Length < 45 || bytes.Length > MaximumLogoBytes)
            {
                return Reject(out error, "Ein Logo muss eine PNG-Datei mit hoechstens 256 KiB sein.");
            }
            // The standard 8-byte PNG file signature.
            byte[] signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
            for (int i = 0; i < signature.Length; i++)
            {
                if (bytes[i] != signature[i])
                {
                    return Reject(out error, "Das Logo ist keine PNG-Datei.");
                }
            }
            int offset = 8;
            bool hasHeader = false, hasData = false;
            // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC,
            // so at least 12 bytes must remain before the next chunk is read.
            while (offset <= bytes.Length - 12)
            {
                uint rawLength = ReadUInt32(bytes, offset);
                // Testing rawLength against the logo cap before the int cast, and adding in long,
                // keeps this bounds test from overflowing.
                if (rawLength > MaximumLogoBytes || offset + 12L + rawLength > bytes.Length)
                {
                    return Reject(out error, "Das Logo besitzt eine ungueltige PNG-Blocklaenge.");
                }
                int length = (int)rawLength;
                int typeOffset = offset + 4;
                // Type bytes must be ASCII letters A–Z or a–z.
                for (int i = 0; i < 4; i++)
                {
                    byte t = bytes[typeOffset + i];
                    if (t < 65 || t > 90 && t < 97 || t > 122)
                    {
                        return Reject(out error, "Das Logo besitzt einen ungueltigen PNG-Block.");
                    }
                }
                // The CRC covers the type and data but not the length field.
                if (ReadUInt32(bytes, offset + 8 + length) != Crc32(bytes, typeOffset, 4 + length))
                {
                    return Reject(out error, "Das Logo besitzt einen fehlerhaften PNG-Pruefwert.");
                }
                string type = Encoding.ASCII.GetString(bytes, typeOffset, 4);
                if (!hasHeader)
                {
                    if (type != "IHDR" || length != 13)
                    {
                        return Reject(out error, "Das Logo beginnt nicht mit einem gueltigen PNG-Kopf.");
                    }
                    // Width and height are the first two big-endian words of the IHDR data. 5000 x
                    // 5000 = 25,000,000 passes, but 5000 x 5001 exceeds the pixel cap although
                    // each side is within 10000.
                    uint width = ReadUInt32(bytes, offset + 8), height = ReadUInt32(bytes, offset + 12);
                    if (width < 1 || height < 1 || width > 10000 || height > 10000 || (ulong)width * height > 25000000UL)
                    {
                        return Reject(out error, "Das Logo besitzt unzulaessige Bildabmessungen.");
                    }
                    hasHeader = true;
                }
                else if (type == "IHDR")
                {
                    return Reject(out error, "Das Logo enthaelt mehr als einen PNG-Kopf.");
                }
                // IDAT may repeat; only its presence is recorded.
                if (type == "IDAT") hasData = true;
                if (type == "IEND")
                {
                    // IEND needs no data, at least one earlier IDAT, and must end the byte array
                    // exactly. On success the error stays empty, because Reject only runs when the
                    // left side is false.
                    return hasData && length == 0 && offset + 12 == bytes.Length
                        || Reject(out error, "Das Logo besitzt kein vollstaendiges PNG-Ende.");
                }
                offset += 12 + length;
            }
            // Reached when the bytes run out before an IEND chunk.
            return Reject(out error, "Das Logo besitzt eine abgeschnittene PNG-Blockkette.");
        }
        /// <summary>
        /// Reads an unsigned 32-bit value in big-endian order, the byte order PNG uses.
        /// </summary>
        private static uint ReadUInt32(byte[] bytes, int offset) =>
            ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];
        /// <summary>
        /// Bitwise reflected CRC-32 with polynomial 0xEDB88320, an all-ones start value and a final
        /// inversion, as the PNG chunk checksum defines.
        /// </summary>
        private static uint Crc32(byte[] bytes, int offset, int count)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++) crc = (crc & 1u) != 0u ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return crc ^ 0xFFFFFFFFu;
        }
        /// <summary>
        /// Accepts 1 to 128 ASCII characters that start and end with a letter or digit, with '.',
        /// '_' or '-' allowed between. "A-1.b" passes; "-a" and "a..b" fail.
        /// </summary>
        private static bool IsIdentifier(string value)
        {
            return !String.IsNullOrEmpty(value) && value.Length <= 128 && value.IndexOf("..", StringComparison.Ordinal) < 0
                && Regex.IsMatch(value, @"\A[A-Za-z0-9](?:[A-Za-z0-9._-]*[A-Za-z0-9])?\z", RegexOptions.CultureInvariant);
        }
        /// <summary>
        /// Decodes one canonical Base64 UTF-8 field into at most maximum UTF-16 characters; on
        /// failure value stays empty.
        /// </summary>
        private static bool TryDecodeText(string encoded, int maximum, out string value)
        {
            value = String.Empty;
            // A rough bound before decoding: a maximum of 120 allows 488 characters. The exact
            // limit is checked on the decoded string.
            if (encoded.Length > maximum * 4 + 8)
            {
                return false;
            }
            try
            {
                byte[] bytes = Convert.FromBase64String(encoded);
                if (Convert.ToBase64String(bytes) != encoded)
                {
                    return false;
                }
                // The strict decoder throws on invalid UTF-8, which is caught below as a
                // rejection.
                string decoded = Utf8.GetString(bytes);
                if (decoded.Length > maximum)
                {
                    return false;
                }
                foreach (char c in decoded)
                {
                    // Rejects C0 controls and DEL but lets tab (9), LF (10) and CR (13) through
                    // inside decoded values.
                    if (c <= 8 || c == 11 || c == 12 || (c >= 14 && c <= 31) || c == 127)
                    {
                        return false;
                    }
                }
                value = decoded;
                return true;
            }
            catch (FormatException) { return false; }
            catch (DecoderFallbackException) { return false; }
        }
        /// <summary>
        /// Sets the message and returns false in one expression, so each check can reject in a
        /// single line.
        /// </summary>
        private static bool Reject(out string error, string message)
        {
            error = message;
            return false;
        }
        /// <summary>
        /// Writes no BOM and throws on invalid input instead of substituting characters. The same
        /// instance measures the text and produces the signed bytes.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// The index into this array is the field index used throughout TryParseAndVerify. There
        /// are 35 keys, and SIGNATURE comes last, outside the signed text.
        /// </summary>
        private static readonly string[] Keys = new string[]{
            "FORMAT","PRODUCT","VISIBLE_VERSION","BUILD","ROLE","INSTALLATION_ID","SHOOTER_ID","LICENSE_ID","CUSTOMER_ID",
            "FIRST_NAME_B64","LAST_NAME_B64","FULL_NAME_B64","STREET_B64","POSTAL_CODE_B64","CITY_B64","EMAIL_B64","PHONE_B64",
            "ORGANIZATION_NAME_B64","ORGANIZATION_POSTAL_CODE_B64","ORGANIZATION_CITY_B64","ORGANIZATION_EMAIL_B64",
            "NAME_POLICY","ADDRESS_POLICY","ORGANIZATION_POLICY","LOGO_POLICY","LOGO_LEFT_PNG_B64","LOGO_RIGHT_PNG_B64","LICENSE_TYPE",
            "ADDITIONAL_WORKSTATIONS","SERVER_PERMISSION","VALID_FROM_UTC","VALID_UNTIL_UTC","ISSUED_UTC","SIGNATURE_ALGORITHM","SIGNATURE"
        };
        /// <summary>
        /// Character limits for the twelve Base64 fields FIRST_NAME_B64 through
        /// ORGANIZATION_EMAIL_B64, in Keys order.
        /// </summary>
        private static readonly int[] PersonalMaximums = new int[]{120,120,250,180,24,160,254,80,200,24,160,254};
    }

    /// <summary>
    /// Builds the update dialog and reports which button closed it.
    /// </summary>
    internal static class W2300ProgramDownload
    {
        /// <summary>
        /// Close, Escape (through CancelButton) and the other buttons never set DialogResult.OK.
        /// Within this method, only the optional Local button's handler sets it.
        /// </summary>
        internal static bool ChooseLocal(System.Windows.Forms.IWin32Window owner, string version, bool includeLocal)
        {
            using (System.Windows.Forms.Form form = new System.Windows.Forms.Form
            {
                Text = W2300UpdateText.T("Title"), StartPosition = System.Windows.Forms.FormStartPosition.CenterParent,
                Size = new System.Drawing.Size(780, 470), MinimumSize = new System.Drawing.Size(640, 450),
                AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi, MinimizeBox = false, MaximizeBox = false
            })
            {
                System.Windows.Forms.TableLayoutPanel panel = new System.Windows.Forms.TableLayoutPanel
                {
                    Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(16), ColumnCount = 1,
                    RowCount = 2, Tag = "NO_LOCALIZE;NO_NUMBER"
                };
                // Row 0 takes the remaining height for the text. Row 1 is a fixed 105 pixels for
                // the buttons, which wrap when they don't fit.
                panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100));
                panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 105));
                System.Windows.Forms.TextBox box = new System.Windows.Forms.TextBox
                {
                    Text = W2300UpdateText.T("Installed") + " " + version + "\r\n\r\n"
                        + W2300AutoUpdateText.T("SettingsHint") + "\r\n\r\n"
                        + "https://downloads.example/software/updates/ww.zip\r\n\r\n"
                        + W2300UpdateText.T("Instructions"), Multiline = true, ReadOnly = true,
                    BorderStyle = System.Windows.Forms.BorderStyle.None, ScrollBars = System.Windows.Forms.ScrollBars.Vertical,
                    Dock = System.Windows.Forms.DockStyle.Fill, Tag = "NO_LOCALIZE;NO_NUMBER"
                };
                panel.Controls.Add(box, 0, 0);
                System.Windows.Forms.FlowLayoutPanel buttons = new System.Windows.Forms.FlowLayoutPanel
                {
                    Dock = System.Windows.Forms.DockStyle.Fill, FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight,
                    WrapContents = true, Tag = "NO_LOCALIZE;NO_NUMBER"
                };
                System.Windows.Forms.Button download = Button("Download"), close = Button("Close");
                System.Windows.Forms.Button autoCheck = new System.Windows.Forms.Button
                {
                    Text = W2300AutoUpdateText.T("Check"), AutoSize = true, MinimumSize = new System.Drawing.Size(200, 42),
                    Margin = new System.Windows.Forms.Padding(4), Tag = "NO_LOCALIZE;NO_NUMBER"
                };
                // Starts the update check with this form as owner; the dialog stays open.
                autoCheck.Click += (s, e) => W2300AutoUpdateUi.Check(form, true);
                buttons.Controls.Add(autoCheck);
                // Opens the download address through the shell. Any exception is shown together
                // with its message, and the dialog stays open.
                download.Click += (s, e) =>
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://downloads.example/software/updates/ww.zip") { UseShellExecute = true }); }
                    catch (Exception ex)
                    {
                        System.Windows.Forms.MessageBox.Show(form, W2300UpdateText.T("DownloadFailed") + "\r\n\r\n" + ex.Message,
                            form.Text, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                };
                buttons.Controls.Add(download);
                if (includeLocal)
                {
                    System.Windows.Forms.Button local = Button("Local");
                    local.Click += (s, e) => { form.DialogResult = System.Windows.Forms.DialogResult.OK; form.Close(); };
                    buttons.Controls.Add(local);
                }
                close.Click += (s, e) => { form.DialogResult = System.Windows.Forms.DialogResult.Cancel; form.Close(); };
                buttons.Controls.Add(close);
                // Makes Escape act like the Close button and return Cancel.
                form.CancelButton = close;
                panel.Controls.Add(buttons, 0, 1);
                form.Controls.Add(panel);
                W400ThemeManager.ShowDialogPrepared(form, owner);
                // Read inside the using block, before the form is disposed.
                return form.DialogResult == System.Windows.Forms.DialogResult.OK;
            }
        }
        /// <summary>
        /// Shared factory for the buttons labelled by key; the key picks the text from
        /// W2300UpdateText, and all get the same minimum size and Tag.
        /// </summary>
        private static System.Windows.Forms.Button Button(string key)
        {
            return new System.Windows.Forms.Button { Text = W2300UpdateText.T(key), AutoSize = true,
                MinimumSize = new System.Drawing.Size(150, 42), Margin = new System.Windows.Forms.Padding(4),
                Tag = "NO_LOCALIZE;NO_NUMBER" };
        }
    }
}
