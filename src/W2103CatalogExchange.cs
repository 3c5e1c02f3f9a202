/*
 * Reads, verifies, maps and stores the signed master catalog of discipline profiles. Read bounds
 * the file size and passes the strictly decoded UTF-8 text to Verify. Verify checks the envelope,
 * the RSA signature over a fixed header prefix plus the payload bytes, the payload shape, the
 * privacy flags and the uniqueness of profile identities, and returns a W2103SignedCatalog. Map
 * turns a verified payload into DisciplineProfile objects keyed by ProfileKey. WriteVerified
 * stores the unchanged original text only after verifying it again and reading back the written
 * copy. W2103CatalogText translates the German exception messages raised here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Every failed check throws with a German message, and W2103CatalogText.Detail uses that exact
    /// message as its lookup key, so changing a message here also needs the matching key there.
    /// </summary>
    internal static class W2103CatalogExchange
    {
        /// <summary>
        /// 24 MiB, that is 25,165,824 bytes; checked against the file metadata, the bytes read and
        /// the text.
        /// </summary>
        internal const int MaximumBytes = 24 * 1024 * 1024;
        internal const string AssetName = "official-shared-master.sdx";
        /// <summary>
        /// No byte order mark is written, and the second argument makes decoding throw on invalid
        /// byte sequences instead of inserting replacement characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Required envelope Format value; it is also the first line of the signed prefix, so the
        /// signature covers it.
        /// </summary>
        private const string Format = "SCHIESSSPORT-MANAGER-SIGNED-CATALOG";
        private const string KeyId = "MW-CATALOG-2026-09";
        /// <summary>
        /// Publisher RSA public key as base64 modulus and exponent, imported in Verify; only
        /// catalogs signed with the matching private key pass, and replacing it rejects every
        /// catalog signed for the previous key.
        /// </summary>
        internal const string Modulus = "kjwChlRjHgitjZ9/D7IBX8P+Xl+OzIgS42xA1zBFV8pzsOHBccSMCDoBYYczNkIRgdRasUbczZweypmdC9M+WUN0Uv9aU0/4wPuNy3ZYKfXd5hSUx4N/uh3e7mD2EiZTC3yVvUdl44VT0oHxIV6A37acHsysjuKKh+Ld5w3OyG6+3qwVxpJBhKJUJr/pDbE7CxhgYQIzKIjJum/qb204JoYyp1C7Pt9HmGVykOXz1TpVJedMxLlhraY2Hlq/+FZXFYijWFBcV+K83xTBDmWyjZfYAnMZJHSAf9ttQN6ZeslA95q3kKzzk1o1JrrjNSD6x6yjYaILvw4HcNvMXu/zK2HEB7mjP0ZemL5V9f/Nasxw5qWFAuhYyijf3W8eOVLurJhV5CYsnYeHKm+Axx8fj2KYDJxBv+nKt+8rcS2itoTFmIOFi0g7zvvFzzdJW+Mj8yMSBUV8YSo8NTJGQTC+xLCEghy902u5eWzshBMiTge2HDf+f+qPyW/ZkkE9KPbR";
        internal const string Exponent = "AQAB";
        /// <summary>
        /// Returns an empty string for a null node or a missing key, so callers compare without
        /// null checks.
        /// </summary>
        internal static string Text(SmxJsonNode node, string key)
        {
            SmxJsonNode value = node == null ? null : node.Get(key);
            return value != null ? value.AsString() : "";
        }

        /// <summary>
        /// A missing node or key reads as 0, which Uniform's lower bounds reject for series and
        /// shots, while a missing field min reads as the required 0.
        /// </summary>
        private static decimal Number(SmxJsonNode node, string key)
        {
            SmxJsonNode value = node == null ? null : node.Get(key);
            return value != null ? value.AsDecimal() : 0;
        }

        private static bool Bool(SmxJsonNode node, string key)
        {
            SmxJsonNode value = node == null ? null : node.Get(key);
            return value != null && value.AsBool(false);
        }

        /// <summary>
        /// Decodes base64 only in canonical form and within a byte limit. The text bound is the
        /// base64 length of maximum bytes: for 384 it is ((384 + 2) / 3) * 4 = 512 characters, for
        /// 16 MiB it is 22,369,624, so oversized text is rejected before decoding.
        /// </summary>
        private static byte[] Base64(string text, int maximum)
        {
            if (text.Length > ((maximum + 2) / 3) * 4) throw new InvalidDataException("Ungültige Signaturcodierung des Masterkatalogs.");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(text); }
            catch (FormatException) { throw new InvalidDataException("Ungültige Signaturcodierung des Masterkatalogs."); }
            // Re-encoding must reproduce the input exactly, which rejects whitespace, line breaks
            // and other spellings Convert.FromBase64String would accept, so each payload has
            // exactly one accepted text form.
            if (bytes.Length > maximum || Convert.ToBase64String(bytes) != text) throw new InvalidDataException("Ungültige Signaturcodierung des Masterkatalogs.");
            return bytes;
        }

        /// <summary>
        /// Rejects a missing, empty or oversized file from its metadata, then checks the length
        /// again on the bytes actually read, since the file can change between the two steps.
        /// </summary>
        internal static W2103SignedCatalog Read(string path)
        {
            FileInfo file = new FileInfo(path);
            if (!file.Exists || file.Length <= 0 || file.Length > MaximumBytes)
                throw new InvalidDataException("Die Masterkatalogdatei fehlt oder ist zu groß.");
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length > MaximumBytes) throw new InvalidDataException("Die Masterkatalogdatei ist zu groß.");
            return Verify(Utf8.GetString(bytes));
        }

        /// <summary>
        /// Any failed check throws, so a returned catalog has passed all of them. The checks run
        /// from cheap to costly: size, envelope shape, key id and algorithm, base64, signature,
        /// then payload content.
        /// </summary>
        internal static W2103SignedCatalog Verify(string original)
        {
            // The character count cannot exceed the UTF-8 byte count, so testing it first rejects
            // an overly long string without counting bytes; a null text is rejected here too.
            if (original == null || original.Length > MaximumBytes ||
                Utf8.GetByteCount(original) > MaximumBytes)
                throw new InvalidDataException("Die Masterkatalogdatei ist zu groß.");
            SmxJsonNode envelope = SmxJsonParser.ParseCatalogEnvelope(original);
            // The envelope must be an object with exactly these six properties, all strings; an
            // extra or missing property or a non-string value fails.
            string[] keys = { "Format", "FormatVersion", "KeyId", "SignatureAlgorithm", "Payload", "Signature" };
            if (envelope.Kind != SmxJsonKind.Object || envelope.Properties.Count != keys.Length ||
                keys.Any(k => envelope.Get(k) == null || envelope.Get(k).Kind != SmxJsonKind.String) ||
                Text(envelope, "Format") != Format || Text(envelope, "FormatVersion") != "1.0")
                throw new InvalidDataException("Nur ein signierter Herausgeber-Masterkatalog kann übernommen werden.");
            // Only this one key id and RSA-3072-SHA256 are accepted.
            if (Text(envelope, "KeyId") != KeyId || Text(envelope, "SignatureAlgorithm") != "RSA-3072-SHA256")
                throw new InvalidDataException("Unbekannter Herausgeber oder Signaturtyp des Masterkatalogs.");
            // The payload may decode to at most 16 MiB and must not be empty; the signature must
            // be exactly 384 bytes, the size of an RSA-3072 signature.
            byte[] payloadBytes = Base64(Text(envelope, "Payload"), 16 * 1024 * 1024);
            byte[] signature = Base64(Text(envelope, "Signature"), 384);
            if (payloadBytes.Length == 0 || signature.Length != 384)
                throw new InvalidDataException("Ungültige Signaturcodierung des Masterkatalogs.");
            // Signed data is format, version, algorithm and key id, each followed by a newline,
            // then the raw payload bytes, so none of these header values can be changed without
            // invalidating the signature.
            byte[] prefix = Utf8.GetBytes(Format + "\n1.0\nRSA-3072-SHA256\n" + KeyId + "\n");
            byte[] signed = new byte[prefix.Length + payloadBytes.Length];
            Buffer.BlockCopy(prefix, 0, signed, 0, prefix.Length);
            Buffer.BlockCopy(payloadBytes, 0, signed, prefix.Length, payloadBytes.Length);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(Modulus),
                    Exponent = Convert.FromBase64String(Exponent)
                });
                // VerifyData hashes the signed bytes with SHA-256 and checks the PKCS#1 v1.5
                // signature against the imported public key.
                if (!rsa.VerifyData(signed, CryptoConfig.MapNameToOID("SHA256"), signature))
                    throw new InvalidDataException("Die Herausgebersignatur des Masterkatalogs ist ungültig.");
            }
            // Parsed only after the signature check passed, from the very bytes that were signed.
            SmxJsonNode payload = SmxJsonParser.Parse(Utf8.GetString(payloadBytes));
            // Requires the disciplines format, version 1.0, schema version 1, the shared master
            // scope, and exactly 33 associations and 885 disciplines; any other count is rejected
            // as incompatible.
            if (Text(payload, "Format") != "SCHIESSSPORT-MANAGER-DISCIPLINES" ||
                Text(payload, "FormatVersion") != "1.0" || Number(payload, "SchemaVersion") != 1 ||
                Text(payload, "Scope") != "OFFICIAL_SHARED_MASTER_DISCIPLINES" ||
                payload.Get("Associations") == null || payload.Get("Associations").Kind != SmxJsonKind.Array ||
                payload.Get("Associations").ArrayItems.Count != 33 ||
                payload.Get("Disciplines") == null || payload.Get("Disciplines").Kind != SmxJsonKind.Array ||
                payload.Get("Disciplines").ArrayItems.Count != 885)
                throw new InvalidDataException("Der signierte Masterkatalog ist unvollständig oder nicht kompatibel.");
            // Each of the six Privacy flags must be present, typed boolean and false; a missing
            // Privacy object, a missing flag or a true value throws.
            foreach (string key in new[] { "ContainsPersonalData", "ContainsMembers", "ContainsResults", "ContainsCompetitions", "ContainsSettings", "ContainsCustomDisciplines" })
            {
                SmxJsonNode privacy = payload.Get("Privacy") == null ? null : payload.Get("Privacy").Get(key);
                if (privacy == null || privacy.Kind != SmxJsonKind.Boolean || privacy.AsBool(true))
                    throw new InvalidDataException("Der Masterkatalog enthält unzulässige persönliche Daten.");
            }
            // Ids must be unique case-sensitively, profile keys case-insensitively, matching the
            // dictionary in Map so its Add meets no duplicate. Each of the five identity fields
            // must be a non-blank string of at most 512 characters.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> profileKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SmxJsonNode profile in payload.Get("Disciplines").ArrayItems)
            {
                foreach (string key in new[] { "id", "federation", "weaponType", "code", "name" })
                    if (profile.Get(key) == null || profile.Get(key).Kind != SmxJsonKind.String ||
                        string.IsNullOrWhiteSpace(Text(profile, key)) || Text(profile, key).Length > 512)
                        throw new InvalidDataException("Ungültige Profilidentität im Masterkatalog.");
                if (!ids.Add(Text(profile, "id")) || !profileKeys.Add(ProfileKey(profile)))
                    throw new InvalidDataException("Doppelte Profilidentität im Masterkatalog.");
            }
            string hash;
            // 64 lowercase hex digits; WriteVerified compares this after re-reading the written
            // file.
            using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(payloadBytes)).Replace("-", "").ToLowerInvariant();
            return new W2103SignedCatalog { OriginalText = original, Payload = payload, PayloadHash = hash };
        }

        /// <summary>
        /// Trimming and Unicode normalization make surrounding spaces and composed or decomposed
        /// spellings give the same key. Example: " A ", "B", "1.10" gives "A|B|1.10".
        /// </summary>
        internal static string ProfileKey(SmxJsonNode p)
        {
            string[] key = { Text(p, "federation").Trim().Normalize(), Text(p, "weaponType").Trim().Normalize(), Text(p, "code").Trim().Normalize() };
            // A separator inside a part would make keys ambiguous: "A|B", "C", "D" and "A", "B|C",
            // "D" would both give "A|B|C|D".
            if (key.Any(x => x.Length == 0 || x.Contains("|")))
                throw new InvalidDataException("Ungültige Profilidentität im Masterkatalog.");
            return string.Join("|", key);
        }

        /// <summary>
        /// Decides whether an entry can be fully modeled as equal series of ring shots summed
        /// together: automatic scoring, series or stages input, whole counts of 1 to 60 series and
        /// 1 to 100 shots, a per-shot maximum above 0 up to 100, and matching totals. Example: 4
        /// series, 10 shots, max 10.9 require maximumScore 436 and totalShots 40.
        /// </summary>
        private static bool Uniform(SmxJsonNode p)
        {
            decimal series = Number(p, "serien"), shots = Number(p, "shots"), max = Number(p, "max");
            if (!Bool(p, "automaticScoreComplete") || (Text(p,"inputModel") != "series" && Text(p,"inputModel") != "stages") ||
                series < 1 || series > 60 || series != decimal.Truncate(series) ||
                shots < 1 || shots > 100 || shots != decimal.Truncate(shots) ||
                max <= 0 || max > 100 || Number(p, "maximumScore") != series * shots * max ||
                Number(p, "totalShots") != series * shots)
                return false;
            // One stage per series, each with rings input, sum scoring and one ring field per shot
            // ranging 0 to the profile max; in the example each of the 4 stages needs 10 such
            // fields. Any mismatch returns false instead of throwing.
            SmxJsonNode stages = p.Get("stages");
            if (stages == null || stages.Kind != SmxJsonKind.Array || stages.ArrayItems.Count != (int)series) return false;
            foreach (SmxJsonNode stage in stages.ArrayItems)
            {
                SmxJsonNode fields = stage.Get("fields");
                if (Text(stage, "inputType") != "rings" || Text(stage, "scoringMode") != "sum" ||
                    fields == null || fields.Kind != SmxJsonKind.Array || fields.ArrayItems.Count != (int)shots)
                    return false;
                if (fields.ArrayItems.Any(f => Text(f, "type") != "ring" || Number(f, "min") != 0 || Number(f, "max") != max))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the new profile set, one profile per catalog discipline; existing profiles are
        /// only read, and keys absent from the catalog do not appear in the result.
        /// </summary>
        internal static Dictionary<string, DisciplineProfile> Map(W2103SignedCatalog catalog, IDictionary<string, DisciplineProfile> existing)
        {
            Dictionary<string, DisciplineProfile> result = new Dictionary<string, DisciplineProfile>(StringComparer.OrdinalIgnoreCase);
            foreach (SmxJsonNode p in catalog.Payload.Get("Disciplines").ArrayItems)
            {
                string key = ProfileKey(p);
                DisciplineProfile old; existing.TryGetValue(key, out old);
                bool uniform = Uniform(p);
                // Descriptive texts always come from the catalog; CatalogStand takes the payload's
                // CatalogVersion, which Verify does not check and which reads as empty when
                // absent.
                DisciplineProfile profile = new DisciplineProfile {
                    Federation = Text(p, "federation"), WeaponType = Text(p, "weaponType"), Code = Text(p, "code"),
                    Name = Text(p, "name"), Distance = Text(p, "distance"), Position = Text(p, "stance"), Calibers = Text(p, "caliber"),
                    TimeText = Text(p, "timeRule"), Targets = Text(p, "target"), Description = Text(p, "description"),
                    RuleStatus = Text(p, "ruleStatus"), SourceUrl = Text(p, "sourceUrl"), SourceStatus = Text(p, "sourceStatus"),
                    CatalogStand = Text(catalog.Payload, "CatalogVersion"), DetailLevel = DisciplineDetailLevel.Unstructured, Selectable = true
                };
                // Fully modeled entries take all scoring numbers from the catalog and get one
                // stage per catalog stage with one series of ShotsPerSeries shots.
                if (uniform)
                {
                    profile.SeriesCount = (int)Number(p, "serien"); profile.ShotsPerSeries = (int)Number(p, "shots");
                    profile.MaxPerShot = Number(p, "max"); profile.TotalShotsFired = (int)Number(p, "totalShots");
                    profile.CountedShots = profile.TotalShotsFired; profile.MaximumResult = Number(p, "maximumScore");
                    profile.ScoringMode = "sum"; profile.DetailLevel = DisciplineDetailLevel.FullyModeled;
                    foreach (SmxJsonNode s in p.Get("stages").ArrayItems)
                        profile.Stages.Add(new DisciplineStage {
                            Title = Text(s, "label"), Distance = Text(s, "distance"), Time = Text(s, "timeRule"),
                            Series = 1, ShotsPerSeries = profile.ShotsPerSeries
                        });
                }
                else if (old != null)
                {
                    // For entries the catalog cannot model, the existing profile's scoring setup,
                    // selectability and stages are carried over, so manually configured scoring
                    // survives an import.
                    profile.SeriesCount = old.SeriesCount; profile.ShotsPerSeries = old.ShotsPerSeries;
                    profile.MaxPerShot = old.MaxPerShot; profile.TotalShotsFired = old.TotalShotsFired;
                    profile.CountedShots = old.CountedShots; profile.MaximumResult = old.MaximumResult;
                    profile.ScoringMode = old.ScoringMode;
                    // An old unstructured profile that already has numeric scoring is promoted to
                    // NumericScoring.
                    profile.DetailLevel = old.DetailLevel == DisciplineDetailLevel.Unstructured && old.HasNumericScoring
                        ? DisciplineDetailLevel.NumericScoring : old.DetailLevel;
                    profile.Selectable = old.Selectable;
                    // New stage objects are created, so the new profile shares no stage instances
                    // with the old one; a null stage list becomes empty.
                    profile.Stages = (old.Stages ?? new List<DisciplineStage>()).Select(s => new DisciplineStage {
                        Title = s.Title, Distance = s.Distance, Time = s.Time, Series = s.Series,
                        ShotsPerSeries = s.ShotsPerSeries
                    }).ToList();
                }
                // Entries that are neither uniform nor already known keep only the catalog texts
                // at the unstructured level.
                result.Add(key, profile);
            }
            return result;
        }

        /// <summary>
        /// Verifies the text again, writes it to a randomly named temporary file in the target
        /// directory, re-reads it through Read and compares payload hashes before putting it in
        /// place.
        /// </summary>
        internal static void WriteVerified(string path, W2103SignedCatalog catalog)
        {
            Verify(catalog.OriginalText);
            // The full path gives a directory even for a relative file name.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            // Same directory as the target, since File.Replace needs both files on one volume.
            string temp = Path.Combine(dir, ".catalog-" + Guid.NewGuid().ToString("N") + ".tmp");
            // The finally block removes the temporary file if it is still there; after a
            // successful Replace or Move it no longer exists.
            try
            {
                File.WriteAllText(temp, catalog.OriginalText, Utf8);
                // Read runs the full Verify on the bytes on disk; a different hash means the file
                // does not hold the intended payload.
                if (Read(temp).PayloadHash != catalog.PayloadHash)
                    throw new IOException("Der geschriebene Masterkatalog konnte nicht bestätigt werden.");
                // An existing target is kept as path.yyyyMMddHHmmssfff.bak in UTC with
                // milliseconds; a new target is created by moving the temporary file.
                if (File.Exists(path)) File.Replace(temp, path, path + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak");
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    /// <summary>
    /// Localized catalog texts, one array per key in Languages order; the German exception messages
    /// double as keys.
    /// </summary>
    internal static class W2103CatalogText
    {
        /// <summary>
        /// Index order for every array: German, Russian, English, Dutch, French, Spanish,
        /// Portuguese, Greek.
        /// </summary>
        private static readonly string[] Languages = { "de", "ru", "en", "nl", "fr", "es", "pt", "el" };
        private static readonly Dictionary<string, string[]> Values = new Dictionary<string, string[]> {
            { "Import", new[] { "Signierten M/W-Masterkatalog einlesen", "Импорт подписанного каталога M/W", "Import signed M/W master catalogue", "Ondertekende M/W-catalogus importeren", "Importer le catalogue M/W signé", "Importar catálogo M/W firmado", "Importar catálogo M/W assinado", "Εισαγωγή υπογεγραμμένου καταλόγου M/W" } },
            { "Export", new[] { "Signierten M/W-Masterkatalog ausgeben", "Экспорт подписанного каталога M/W", "Export signed M/W master catalogue", "Ondertekende M/W-catalogus exporteren", "Exporter le catalogue M/W signé", "Exportar catálogo M/W firmado", "Exportar catálogo M/W assinado", "Εξαγωγή υπογεγραμμένου καταλόγου M/W" } },
            { "Confirm", new[] { "Herausgebersignatur geprüft. 33 Verbände / 885 Masterprofile übernehmen?\r\nVorhandene Ergebnisse und Wettkampfschnappschüsse bleiben unverändert. Komplexe W-Wertungsmodelle bleiben erhalten; neue nicht abbildbare Wertungen müssen manuell eingerichtet werden.", "Подпись издателя проверена. Применить 33 федерации / 885 профилей?\r\nРезультаты и снимки соревнований сохраняются. Сложные модели W сохраняются; новые неподдерживаемые модели настраиваются вручную.", "Publisher signature verified. Apply 33 associations / 885 master profiles?\r\nExisting results and competition snapshots remain unchanged. Complex W scoring models are retained; new unsupported scoring models require manual setup.", "Handtekening van uitgever gecontroleerd. 33 bonden / 885 profielen toepassen?\r\nResultaten en wedstrijdmomentopnamen blijven behouden. Complexe W-modellen blijven behouden; nieuwe niet-ondersteunde puntentellingen moeten handmatig worden ingesteld.", "Signature de l’éditeur vérifiée. Appliquer 33 fédérations / 885 profils ?\r\nLes résultats et instantanés des compétitions sont conservés. Les modèles W complexes restent disponibles ; les nouveaux modèles non pris en charge nécessitent une configuration manuelle.", "Firma del editor verificada. ¿Aplicar 33 federaciones / 885 perfiles?\r\nSe conservan los resultados y las instantáneas de competiciones. Se mantienen los modelos complejos de W; los nuevos modelos no compatibles requieren configuración manual.", "Assinatura do editor verificada. Aplicar 33 federações / 885 perfis?\r\nOs resultados e os registos das competições são preservados. Os modelos W complexos mantêm-se; novos modelos não suportados exigem configuração manual.", "Η υπογραφή εκδότη ελέγχθηκε. Εφαρμογή 33 ομοσπονδιών / 885 προφίλ;\r\nΤα αποτελέσματα και τα στιγμιότυπα αγώνων διατηρούνται. Τα σύνθετα μοντέλα W παραμένουν· τα νέα μη υποστηριζόμενα μοντέλα απαιτούν χειροκίνητη ρύθμιση." } },
            { "Saved", new[] { "Der signierte Masterkatalog wurde übernommen. Sicherung: ", "Подписанный каталог применён. Резервная копия: ", "The signed master catalogue was applied. Backup: ", "De ondertekende catalogus is toegepast. Back-up: ", "Le catalogue signé a été appliqué. Sauvegarde : ", "Se ha aplicado el catálogo firmado. Copia: ", "O catálogo assinado foi aplicado. Cópia: ", "Ο υπογεγραμμένος κατάλογος εφαρμόστηκε. Αντίγραφο: " } },
            { "Exported", new[] { "Der signierte Masterkatalog wurde unverändert gespeichert.", "Подписанный каталог сохранён без изменений.", "The signed master catalogue was saved unchanged.", "De ondertekende catalogus is ongewijzigd opgeslagen.", "Le catalogue signé a été enregistré sans modification.", "El catálogo firmado se guardó sin cambios.", "O catálogo assinado foi guardado sem alterações.", "Ο υπογεγραμμένος κατάλογος αποθηκεύτηκε χωρίς αλλαγές." } },
            { "Error", new[] { "Der Masterkatalog wurde nicht übernommen oder ausgegeben.", "Каталог не был применён или экспортирован.", "The master catalogue was not applied or exported.", "De catalogus is niet toegepast of geëxporteerd.", "Le catalogue n’a pas été appliqué ou exporté.", "El catálogo no se ha aplicado ni exportado.", "O catálogo não foi aplicado nem exportado.", "Ο κατάλογος δεν εφαρμόστηκε ούτε εξήχθη." } },
            { "Ungültige Signaturcodierung des Masterkatalogs.", new[] { "Ungültige Signaturcodierung des Masterkatalogs.", "Недопустимая кодировка подписи основного каталога.", "Invalid master catalogue signature encoding.", "Ongeldige codering van de handtekening van de hoofdcatalogus.", "Encodage de la signature du catalogue maître non valide.", "Codificación no válida de la firma del catálogo maestro.", "Codificação inválida da assinatura do catálogo principal.", "Μη έγκυρη κωδικοποίηση υπογραφής του κύριου καταλόγου." } },
            { "Die Masterkatalogdatei fehlt oder ist zu groß.", new[] { "Die Masterkatalogdatei fehlt oder ist zu groß.", "Файл каталога отсутствует или слишком велик.", "The master catalogue file is missing or too large.", "Het catalogusbestand ontbreekt of is te groot.", "Le fichier du catalogue est absent ou trop volumineux.", "El archivo del catálogo falta o es demasiado grande.", "O ficheiro do catálogo não existe ou é demasiado grande.", "Το αρχείο καταλόγου λείπει ή είναι πολύ μεγάλο." } },
            { "Die Masterkatalogdatei ist zu groß.", new[] { "Die Masterkatalogdatei ist zu groß.", "Файл каталога слишком велик.", "The master catalogue file is too large.", "Het catalogusbestand is te groot.", "Le fichier du catalogue est trop volumineux.", "El archivo del catálogo es demasiado grande.", "O ficheiro do catálogo é demasiado grande.", "Το αρχείο καταλόγου είναι πολύ μεγάλο." } },
            { "Nur ein signierter Herausgeber-Masterkatalog kann übernommen werden.", new[] { "Nur ein signierter Herausgeber-Masterkatalog kann übernommen werden.", "Можно импортировать только основной каталог с подписью издателя.", "Only a master catalogue signed by the publisher can be imported.", "Alleen een door de uitgever ondertekende hoofdcatalogus kan worden geïmporteerd.", "Seul un catalogue maître signé par l’éditeur peut être importé.", "Solo se puede importar un catálogo maestro firmado por el editor.", "Só é possível importar um catálogo principal assinado pelo editor.", "Μπορεί να εισαχθεί μόνο κύριος κατάλογος υπογεγραμμένος από τον εκδότη." } },
            { "Unbekannter Herausgeber oder Signaturtyp des Masterkatalogs.", new[] { "Unbekannter Herausgeber oder Signaturtyp des Masterkatalogs.", "Неизвестный издатель или тип подписи основного каталога.", "Unknown publisher or master catalogue signature type.", "Onbekende uitgever of handtekeningtype van de hoofdcatalogus.", "Éditeur ou type de signature du catalogue maître inconnu.", "Editor o tipo de firma del catálogo maestro desconocido.", "Editor ou tipo de assinatura do catálogo principal desconhecido.", "Άγνωστος εκδότης ή τύπος υπογραφής του κύριου καταλόγου." } },
            { "Die Herausgebersignatur des Masterkatalogs ist ungültig.", new[] { "Die Herausgebersignatur des Masterkatalogs ist ungültig.", "Недействительная подпись издателя основного каталога.", "The master catalogue publisher signature is invalid.", "De uitgevershandtekening van de hoofdcatalogus is ongeldig.", "La signature de l’éditeur du catalogue maître n’est pas valide.", "La firma del editor del catálogo maestro no es válida.", "A assinatura do editor do catálogo principal é inválida.", "Η υπογραφή εκδότη του κύριου καταλόγου δεν είναι έγκυρη." } },
            { "Der signierte Masterkatalog ist unvollständig oder nicht kompatibel.", new[] { "Der signierte Masterkatalog ist unvollständig oder nicht kompatibel.", "Подписанный основной каталог неполный или несовместимый.", "The signed master catalogue is incomplete or incompatible.", "De ondertekende hoofdcatalogus is onvolledig of niet compatibel.", "Le catalogue maître signé est incomplet ou incompatible.", "El catálogo maestro firmado está incompleto o no es compatible.", "O catálogo principal assinado está incompleto ou é incompatível.", "Ο υπογεγραμμένος κύριος κατάλογος είναι ελλιπής ή μη συμβατός." } },
            { "Der Masterkatalog enthält unzulässige persönliche Daten.", new[] { "Der Masterkatalog enthält unzulässige persönliche Daten.", "Основной каталог содержит недопустимые персональные данные.", "The master catalogue contains prohibited personal data.", "De hoofdcatalogus bevat niet-toegestane persoonsgegevens.", "Le catalogue maître contient des données personnelles interdites.", "El catálogo maestro contiene datos personales no permitidos.", "O catálogo principal contém dados pessoais não permitidos.", "Ο κύριος κατάλογος περιέχει μη επιτρεπόμενα προσωπικά δεδομένα." } },
            { "Ungültige Profilidentität im Masterkatalog.", new[] { "Ungültige Profilidentität im Masterkatalog.", "Недопустимый идентификатор профиля в основном каталоге.", "Invalid profile identity in the master catalogue.", "Ongeldige profielidentiteit in de hoofdcatalogus.", "Identité de profil non valide dans le catalogue maître.", "Identidad de perfil no válida en el catálogo maestro.", "Identidade de perfil inválida no catálogo principal.", "Μη έγκυρη ταυτότητα προφίλ στον κύριο κατάλογο." } },
            { "Doppelte Profilidentität im Masterkatalog.", new[] { "Doppelte Profilidentität im Masterkatalog.", "Повторяющийся идентификатор профиля в основном каталоге.", "Duplicate profile identity in the master catalogue.", "Dubbele profielidentiteit in de hoofdcatalogus.", "Identité de profil en double dans le catalogue maître.", "Identidad de perfil duplicada en el catálogo maestro.", "Identidade de perfil duplicada no catálogo principal.", "Διπλή ταυτότητα προφίλ στον κύριο κατάλογο." } },
            { "Der geschriebene Masterkatalog konnte nicht bestätigt werden.", new[] { "Der geschriebene Masterkatalog konnte nicht bestätigt werden.", "Не удалось подтвердить записанный каталог.", "The saved master catalogue could not be verified.", "De opgeslagen catalogus kon niet worden gecontroleerd.", "Le catalogue enregistré n’a pas pu être vérifié.", "No se pudo verificar el catálogo guardado.", "Não foi possível verificar o catálogo guardado.", "Δεν ήταν δυνατή η επαλήθευση του αποθηκευμένου καταλόγου." } }
        };
        /// <summary>
        /// A known message is translated; an unknown one is shown as is in German and replaced by
        /// the generic Error text in other languages.
        /// </summary>
        internal static string Detail(string message)
        {
            if (!Values.ContainsKey(message)) return W500Localization.CurrentLanguage == "de" ? message : T("Error");
            return T(message);
        }
        /// <summary>
        /// Compares the language case-insensitively; an unknown one gives -1, which Math.Max turns
        /// into 0, so German is the fallback. A missing key throws.
        /// </summary>
        internal static string T(string key) { int i = Array.IndexOf(Languages, W500Localization.CurrentLanguage.ToLowerInvariant()); return Values[key][Math.Max(0, i)]; }
    }
}
