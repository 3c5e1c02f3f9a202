/*
 * Parses a personalized full-version W license text and accepts it only if its exact line layout,
 * field values and RSA signature all check out, then builds a populated activation state. Checks
 * run in a fixed order: size and encoding first, then field layout, value rules and the Base64
 * personal fields, and last the signature over every line except the final one. Any failure
 * returns false with a German error message and leaves the state inactive.
 */
using System;
using System.Text;

namespace SchiesssportManagerW
{
    internal static class W2000LicenseV5
    {
        /// <summary>
        /// Required value of the first field.
        /// </summary>
        internal const string Format = "BS-LIZENZ-5";
        /// <summary>
        /// Limit applied both to the character count and to the UTF-8 byte count.
        /// </summary>
        internal const int MaximumBytes = 131072;

        /// <summary>
        /// Strict encoding: it writes no BOM, and invalid input throws instead of being replaced;
        /// both counting and decoding rely on this.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Every license line must start with these keys, in exactly this order, one per line. A
        /// key's position is the index used for values below, e.g. 22 is ADDITIONAL_WORKSTATIONS.
        /// </summary>
        private static readonly string[] ExactKeys =
        {
            "FORMAT", "PRODUCT", "VISIBLE_VERSION", "BUILD", "ROLE", "INSTALLATION_ID",
            "SHOOTER_ID", "LICENSE_ID", "CUSTOMER_ID", "FIRST_NAME_B64", "LAST_NAME_B64",
            "FULL_NAME_B64", "STREET_B64", "POSTAL_CODE_B64", "CITY_B64", "EMAIL_B64",
            "PHONE_B64", "ORGANIZATION_NAME_B64", "ORGANIZATION_POSTAL_CODE_B64",
            "ORGANIZATION_CITY_B64", "ORGANIZATION_EMAIL_B64", "LICENSE_TYPE",
            "ADDITIONAL_WORKSTATIONS", "SERVER_PERMISSION", "VALID_FROM_UTC", "VALID_UNTIL_UTC",
            "ISSUED_UTC", "SIGNATURE_ALGORITHM", "SIGNATURE"
        };

        /// <summary>
        /// Maximum decoded character lengths for the twelve Base64 fields, FIRST_NAME_B64 (index 9)
        /// through ORGANIZATION_EMAIL_B64 (index 20), in the same order.
        /// </summary>
        private static readonly int[] PersonalMaximums = { 120, 120, 250, 180, 24, 160, 254, 80, 200, 24, 160, 254 };

        internal static bool TryParseAndVerify(string text, out W6320ActivationState state, out string error)
        {
            // Set first so every failure path hands back an inactive state.
            state = W6320ActivationState.Inactive();
            error = string.Empty;
            // The character count is checked before encoding; a string over the limit in
            // characters cannot fit the byte limit either, since UTF-8 never needs fewer bytes
            // than UTF-16 characters.
            if (string.IsNullOrEmpty(text) || text.Length > MaximumBytes)
            {
                return Fail(out error, "Die W-Lizenzdatei ist leer oder zu gross.");
            }
            int byteCount;
            try
            {
                // Throws for unpaired surrogates because the encoding was built to throw.
                byteCount = Utf8.GetByteCount(text);
            }
            catch (EncoderFallbackException)
            {
                return Fail(out error, "Die W-Lizenzdatei enthaelt ungueltigen Unicode.");
            }
            if (byteCount > MaximumBytes)
            {
                return Fail(out error, "Die W-Lizenzdatei ist zu gross.");
            }
            // The text must end in exactly one LF, with no CR anywhere and no leading BOM
            // character.
            if (text[0] == '\uFEFF' || text.IndexOf('\r') >= 0 ||
                !text.EndsWith("\n", StringComparison.Ordinal) || text.EndsWith("\n\n", StringComparison.Ordinal))
            {
                return Fail(out error, "Die W-Lizenzdatei benoetigt UTF-8 ohne BOM und genau die originalen LF-Zeilenenden.");
            }
            foreach (char c in text)
            {
                // Tab and every other control character except LF are refused.
                if (char.IsControl(c) && c != '\n') return Fail(out error, "Die W-Lizenzdatei enthaelt unzulaessige Steuerzeichen.");
            }
            // Dropping the final LF before splitting yields exactly one entry per line; an empty
            // line in between fails the key check below.
            string[] lines = text.Substring(0, text.Length - 1).Split('\n');
            if (lines.Length != ExactKeys.Length) return Fail(out error, "Die W-Lizenzdatei besitzt nicht die erwarteten 29 Felder.");
            string[] values = new string[ExactKeys.Length];
            for (int i = 0; i < ExactKeys.Length; i++)
            {
                string prefix = ExactKeys[i] + "=";
                if (!lines[i].StartsWith(prefix, StringComparison.Ordinal)) return Fail(out error, "Feldname oder Feldreihenfolge der W-Lizenzdatei ist ungueltig.");
                values[i] = lines[i].Substring(prefix.Length);
                // Rejects values with leading or trailing whitespace as Trim defines it.
                if (!string.Equals(values[i], values[i].Trim(), StringComparison.Ordinal))
                {
                    return Fail(out error, "Ein Lizenzfeld enthaelt unzulaessige Rand-Leerzeichen.");
                }
            }
            if (values[0] != Format || values[1] != "W") return Fail(out error, "Diese signierte Lizenz gehoert nicht zum Produkt W.");
            if (!W1703EditionConfig.AllowsWliz3Activation)
            {
                return Fail(out error, "Diese W-Ausgabe nimmt keine personalisierte W-Lizenz an.");
            }
            if (!System.Text.RegularExpressions.Regex.IsMatch(values[2], @"\A[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+\z",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant) ||
                !System.Text.RegularExpressions.Regex.IsMatch(values[3], @"\AA[0-9]{5,10}\z",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            {
                return Fail(out error, "Die signierte Version oder Baukennung ist ungueltig.");
            }
            // Fixed values for ROLE, SHOOTER_ID, LICENSE_TYPE, SERVER_PERMISSION and
            // SIGNATURE_ALGORITHM.
            if (values[4] != "MAIN" || values[6] != "-" || values[21] != "VOLLVERSION" || values[23] != "1" ||
                values[27] != "RSA-SHA256")
            {
                return Fail(out error, "Die W-Lizenz enthaelt ungueltige Produkt-, Rollen- oder Vollversionsrechte.");
            }
            if (!W6320Activation.IsCanonicalInstallationId(values[5]) || !IsIdentifier(values[7]) ||
                !IsIdentifier(values[8]))
            {
                return Fail(out error, "Die signierte Installations-, Lizenz- oder Kundenkennung ist ungueltig.");
            }
            int workstations;
            // NumberStyles.None allows digits only, and the round-trip comparison rejects leading
            // zeros, so 7 passes but 07, +7 and 11 fail.
            if (!int.TryParse(values[22], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out workstations) || workstations < 0 ||
                workstations > 10 || values[22] != workstations.ToString(
                System.Globalization.CultureInfo.InvariantCulture))
            {
                return Fail(out error, "Die signierte Arbeitsplatzanzahl muss zwischen 0 und 10 liegen.");
            }
            DateTime fromUtc;
            // ISSUED_UTC must parse and VALID_FROM_UTC must repeat it textually; VALID_UNTIL_UTC
            // must be '-'.
            if (!W6320Activation.TryParseCanonicalUtc(values[26], out fromUtc) || values[24] != values[26] ||
                values[25] != "-")
            {
                return Fail(out error, "Die unbefristete W-Vollversion besitzt ungueltige Zeitangaben.");
            }
            // Issue times up to ten minutes ahead of the local UTC clock are still accepted.
            if (fromUtc > DateTime.UtcNow.AddMinutes(10)) return Fail(out error, "Der Ausstellungszeitpunkt der W-Lizenz liegt unzulaessig in der Zukunft.");

            string[] decoded = new string[PersonalMaximums.Length];
            for (int i = 0; i < PersonalMaximums.Length; i++)
            {
                if (!TryDecodeText(values[9 + i], PersonalMaximums[i], out decoded[i]))
                {
                    return Fail(out error, "Die signierten Personen- oder Vereinsangaben sind nicht kanonisch UTF-8/Base64-codiert.");
                }
            }
            // First name, last name and organization name must be non-empty, and the full name
            // must equal first and last name joined by one space and trimmed, e.g. A and B give 'A
            // B'.
            if (decoded[0].Length == 0 || decoded[1].Length == 0 || decoded[8].Length == 0 ||
                decoded[2] != (decoded[0] + " " + decoded[1]).Trim())
            {
                return Fail(out error, "Vorname, Nachname, vollstaendiger Name oder Verein der Lizenz sind ungueltig.");
            }
            byte[] signature;
            try { signature = Convert.FromBase64String(values[28]); }
            catch (FormatException) { return Fail(out error, "Die W-Lizenzsignatur ist kein gueltiges Base64."); }
            // 384 bytes is the size of an RSA-3072 signature. Re-encoding must reproduce the field
            // text, so padding or whitespace variants fail.
            if (signature.Length != 384 || Convert.ToBase64String(signature) != values[28]) return Fail(out error, "Die W-Lizenzsignatur ist nicht kanonisch RSA-3072.");

            // The signed bytes are the first 28 lines joined by LF, without the SIGNATURE line and
            // without a trailing LF.
            string visiblePayload = string.Join("\n", lines, 0, ExactKeys.Length - 1);
            if (!W6320Activation.VerifySignature(Utf8.GetBytes(visiblePayload), signature, false))
            {
                return Fail(out error, "Die digitale Signatur der W-Lizenz ist ungueltig.");
            }
            W2000LicensedIdentity identity = new W2000LicensedIdentity(values, decoded, fromUtc);
            // Channel, source customer and data folder are fixed values, and the full original
            // text is kept in SourceText. Address is street, a line break, then postal code and
            // city, trimmed so empty parts leave no stray break.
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
                IssuedUtc = fromUtc,
                FullVersion = true,
                AdditionalWorkstations = workstations,
                ClubName = identity.OrganizationName,
                Address = (identity.Street + "\n" + (identity.PostalCode + " " + identity.City).Trim()).Trim(),
                ContactPerson = identity.FullName,
                DataSubfolder = "DATEN",
                SignedDataSubfolder = string.Empty,
                SourceText = text
            };
            return true;
        }

        private static bool IsIdentifier(string value)
        {
            // Identifiers are 1 to 128 characters from letters, digits, dot, underscore and
            // hyphen. They must start and end with a letter or digit and never contain two dots in
            // a row.
            return !string.IsNullOrEmpty(value) && value.Length <= 128 && value.IndexOf("..", StringComparison.Ordinal) < 0 &&
                System.Text.RegularExpressions.Regex.IsMatch(value,
                    @"\A[A-Za-z0-9](?:[A-Za-z0-9._-]*[A-Za-z0-9])?\z",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Decodes one Base64 field to text; an empty field decodes to an empty string and passes.
        /// </summary>
        private static bool TryDecodeText(string encoded, int maximum, out string value)
        {
            value = string.Empty;
            // Bound checked before decoding, so an oversized encoded string is refused without
            // allocating the byte array.
            if (encoded.Length > maximum * 4 + 8) return false;
            byte[] raw;
            string decoded;
            try
            {
                raw = Convert.FromBase64String(encoded);
                // Only the canonical Base64 form is accepted.
                if (Convert.ToBase64String(raw) != encoded) return false;
                decoded = Utf8.GetString(raw);
                // The limit counts UTF-16 characters of the decoded text, not bytes.
                if (decoded.Length > maximum) return false;
                foreach (char c in decoded)
                {
                // Tab, LF and CR are allowed; other C0 control characters and DEL are refused.
                if (c <= 0x8 || c == 0xB || c == 0xC || (c >= 0xE && c <= 0x1F) || c == 0x7F)
                {
                    return false;
                }
                }
                value = decoded;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }

        /// <summary>
        /// Lets each check set the message and return false in one statement.
        /// </summary>
        private static bool Fail(out string error, string message)
        {
            error = message;
            return false;
        }
    }
}
