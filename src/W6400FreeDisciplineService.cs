/*
 * Keeps a customer's own discipline records consistent, handles edits, hiding and restoring, and
 * exchanges the records with other installations through an XML file protected by SHA-256
 * checksums. EnsureMetadata repairs a record in place, and most other entry points call it before
 * they compare or change anything. SaveEditedRecord either updates a record in place or adds a
 * linked variant, depending on who owns the original. Export validates the visible records, writes
 * them as transfer objects to a temporary file, swaps that file into place and reads it back.
 * Import reads the envelope the same way, then matches each item by discipline id, then by content
 * hash, and otherwise adds it. The only shared state is the current and compatibility customer ids
 * in W1703EditionConfig; the record lists are passed in and changed directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Holds no mutable state, only constants and precompiled patterns, so every method works only
    /// on the lists and records it is given.
    /// </summary>
    internal static class W6400FreeDisciplineService
    {
        /// <summary>
        /// File extension for exchange files.
        /// </summary>
        internal const string ExchangeExtension = ".wfd";
        /// <summary>
        /// ReadEnvelope must find this exact marker, compared case-sensitively, in the envelope.
        /// PayloadHash also writes it first, so a file with another marker also fails the checksum.
        /// </summary>
        internal const string ExchangeFormat = "W-FREIE-DISZIPLINEN-1";
        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes. This limit is checked on the generated file after
        /// export and on any file before it is read.
        /// </summary>
        private const long MaximumExchangeBytes = 10L * 1024L * 1024L;
        /// <summary>
        /// Upper bound on discipline items in one export or exchange file.
        /// </summary>
        private const int MaximumRecords = 5000;
        /// <summary>
        /// Upper bound on each record's contributor ids and on each record's alternative names.
        /// </summary>
        private const int MaximumAssociations = 5000;
        /// <summary>
        /// "FD-" followed by exactly 32 uppercase hex digits. Lowercase hex fails, which is why
        /// NewDisciplineId uppercases the GUID.
        /// </summary>
        private static readonly Regex DisciplineIdPattern = new Regex(@"^FD-[A-F0-9]{32}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Between 3 and 64 characters, drawn only from ASCII letters, digits, dot, underscore and
        /// hyphen.
        /// </summary>
        private static readonly Regex CustomerIdPattern = new Regex(@"^[A-Za-z0-9._-]{3,64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a 64-digit hex SHA-256 value in either case.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex(@"^[A-Fa-f0-9]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// The three patterns below are searched anywhere inside exported or imported free text.
        /// Any match rejects the whole record.
        /// </summary>
        private static readonly Regex EmailPattern = new Regex(@"[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// An optional "+" or "00", then a digit, at least seven digits or separators, and a final
        /// digit, so at least nine characters in all. For example, "0123 456789" matches.
        /// </summary>
        private static readonly Regex PhonePattern = new Regex(@"(?:\+|00)?\d[\d ()/.-]{7,}\d", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches any of the listed keywords in any letter case.
        /// </summary>
        private static readonly Regex LicensePattern = new Regex(@"(?:W-LIZENZ|LIZENZ[_ -]?ID|SERIENNUMMER|INSTALLATION[_ -]?ID)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Repairs a record in place so that it meets the rules RequiresMetadataMigration and
        /// ValidateTransfer check. A null record is ignored. The method can throw
        /// InvalidDataException when a list would exceed MaximumAssociations.
        /// </summary>
        internal static void EnsureMetadata(CustomDisciplineRecord record)
        {
            if (record == null) return;
            if (string.IsNullOrWhiteSpace(record.Id)) record.Id = Guid.NewGuid().ToString("N");
            // A missing or malformed discipline id is replaced by a new one. After that, earlier
            // exported copies of the record no longer match it by id during Import.
            if (!IsValidDisciplineId(record.DisciplineId)) record.DisciplineId = NewDisciplineId();
            // A compatibility id is first mapped to the current id. Anything still invalid after
            // that falls back to the current customer.
            record.OwnerCustomerId = NormalizeCurrentCustomerId(record.OwnerCustomerId);
            if (!IsValidCustomerId(record.OwnerCustomerId)) record.OwnerCustomerId = W1703EditionConfig.CustomerId;
            if (record.ContributorCustomerIds == null) record.ContributorCustomerIds = new List<string>();
            if (record.AlternativeNames == null) record.AlternativeNames = new List<string>();
            if (record.HistoricalRevisions == null) record.HistoricalRevisions = new List<W1101DisciplineRevisionSnapshot>();
            // Mapping runs before deduplication, so a compatibility entry and a current entry
            // collapse into one.
            for (int index = 0; index < record.ContributorCustomerIds.Count; index++)
                record.ContributorCustomerIds[index] = NormalizeCurrentCustomerId(record.ContributorCustomerIds[index]);
            NormalizeStringList(record.ContributorCustomerIds, IsValidCustomerId, MaximumAssociations, "ContributorIdInvalid");
            // Alternative names longer than 160 characters after trimming are dropped, not
            // shortened.
            NormalizeStringList(record.AlternativeNames, value => value.Length <= 160, MaximumAssociations, "AlternativeNameInvalid");
            // The owner must always appear among the contributors. Adding it is the one step that
            // can push a full list past the cap, so the cap is checked here.
            if (!record.ContributorCustomerIds.Contains(record.OwnerCustomerId, StringComparer.OrdinalIgnoreCase))
            {
                if (record.ContributorCustomerIds.Count >= MaximumAssociations) throw new InvalidDataException(W6400Text.T("ContributorIdInvalid"));
                record.ContributorCustomerIds.Add(record.OwnerCustomerId);
            }
            record.OriginCustomerId = NormalizeCurrentCustomerId(record.OriginCustomerId);
            bool hasOriginCustomer = !string.IsNullOrWhiteSpace(record.OriginCustomerId);
            bool hasOriginDiscipline = !string.IsNullOrWhiteSpace(record.OriginDisciplineId);
            // Origin fields are kept only as a valid pair that does not point at the record
            // itself. Example: OriginCustomerId "abc" with an empty OriginDisciplineId clears both
            // fields.
            if (hasOriginCustomer != hasOriginDiscipline
                || (hasOriginCustomer && (!IsValidCustomerId(record.OriginCustomerId)
                    || !IsValidDisciplineId(record.OriginDisciplineId)
                    || string.Equals(record.OriginDisciplineId, record.DisciplineId, StringComparison.OrdinalIgnoreCase))))
            {
                record.OriginCustomerId = "";
                record.OriginDisciplineId = "";
            }
            // DateTime.MinValue means the value was never set. It is filled with local time.
            if (record.CreatedAt == DateTime.MinValue) record.CreatedAt = DateTime.Now;
            if (record.ModifiedAt == DateTime.MinValue) record.ModifiedAt = record.CreatedAt;
            if (record.Revision < 1) record.Revision = 1;
            if (string.IsNullOrWhiteSpace(record.SourceSystem)) record.SourceSystem = "W";
            if (string.IsNullOrWhiteSpace(record.RecordStatus)) record.RecordStatus = "aktiv";
            // Computed last, from the content fields only, so the stored hash always reflects the
            // current content.
            record.SemanticHash = SemanticHash(record);
        }

        /// <summary>
        /// Returns true as soon as one non-null record breaks a rule that EnsureMetadata would
        /// repair. It does not look at Id, HistoricalRevisions, timestamps, Revision, SourceSystem
        /// or RecordStatus. A null sequence gives false.
        /// </summary>
        internal static bool RequiresMetadataMigration(IEnumerable<CustomDisciplineRecord> records)
        {
            foreach (CustomDisciplineRecord record in records ?? Enumerable.Empty<CustomDisciplineRecord>())
            {
                if (record == null) continue;
                if (!IsValidDisciplineId(record.DisciplineId)
                    || !IsValidCustomerId(record.OwnerCustomerId)
                    || record.ContributorCustomerIds == null
                    || record.AlternativeNames == null
                    || !string.Equals(record.OwnerCustomerId, NormalizeCurrentCustomerId(record.OwnerCustomerId), StringComparison.Ordinal)
                    || record.ContributorCustomerIds.Count > MaximumAssociations
                    || record.ContributorCustomerIds.Any(value => !IsValidCustomerId(value)
                        || !string.Equals(value, NormalizeCurrentCustomerId(value), StringComparison.Ordinal))
                    || record.ContributorCustomerIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != record.ContributorCustomerIds.Count
                    || !record.ContributorCustomerIds.Contains(record.OwnerCustomerId, StringComparer.OrdinalIgnoreCase)
                    || record.AlternativeNames.Count > MaximumAssociations
                    || record.AlternativeNames.Any(value => string.IsNullOrWhiteSpace(value)
                        || value.Length > 160
                        || !string.Equals(value, value.Trim(), StringComparison.Ordinal))
                    || record.AlternativeNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != record.AlternativeNames.Count
                    || !string.Equals(record.OriginCustomerId ?? "", NormalizeCurrentCustomerId(record.OriginCustomerId), StringComparison.Ordinal)
                    || !OriginPairIsValid(record)
                    || !string.Equals(record.SemanticHash, SemanticHash(record), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the owner matches the current or compatibility customer id, ignoring case.
        /// </summary>
        internal static bool IsOwnedByCurrentCustomer(CustomDisciplineRecord record)
        {
            return record != null && IsCurrentCustomerId(record.OwnerCustomerId);
        }

        /// <summary>
        /// Broader than ownership: any contributor entry matching the current customer also counts.
        /// </summary>
        internal static bool IsSubmittedByCurrentCustomer(CustomDisciplineRecord record)
        {
            return IsOwnedByCurrentCustomer(record)
                || (record != null && record.ContributorCustomerIds != null
                    && record.ContributorCustomerIds.Any(IsCurrentCustomerId));
        }

        /// <summary>
        /// Null entries are dropped and order is kept. Each clone gets its own lists and copied
        /// revision snapshots, so changing a clone leaves the source records alone.
        /// </summary>
        internal static List<CustomDisciplineRecord> CloneRecords(IEnumerable<CustomDisciplineRecord> records)
        {
            return (records ?? Enumerable.Empty<CustomDisciplineRecord>())
                .Where(value => value != null)
                .Select(Clone)
                .ToList();
        }

        /// <summary>
        /// Chooses one of three paths. With no original, edited is added as a brand-new local
        /// record. With a foreign-owned original whose content hash changed, a new linked variant
        /// is added and the original stays untouched. Otherwise the original is updated in place.
        /// Code, Name and SortOrder are not part of the semantic hash, so changing only those on a
        /// foreign record still edits it in place.
        /// </summary>
        internal static CustomDisciplineRecord SaveEditedRecord(IList<CustomDisciplineRecord> records, CustomDisciplineRecord original, CustomDisciplineRecord edited, out bool createdVariant)
        {
            if (records == null) throw new ArgumentNullException("records");
            if (edited == null) throw new ArgumentNullException("edited");
            // Runs first so edited has non-null lists and a current hash. Any cap violation throws
            // here, before records is touched.
            EnsureMetadata(edited);
            createdVariant = false;
            if (original == null)
            {
                // A new record gets a fresh identity whatever ids edited carried. The second
                // EnsureMetadata then adds the new owner to the contributors and refreshes the
                // hash.
                edited.Id = Guid.NewGuid().ToString("N");
                edited.DisciplineId = NewDisciplineId();
                edited.OwnerCustomerId = W1703EditionConfig.CustomerId;
                edited.OriginCustomerId = "";
                edited.OriginDisciplineId = "";
                edited.CreatedAt = DateTime.Now;
                edited.ModifiedAt = edited.CreatedAt;
                edited.Revision = 1;
                EnsureMetadata(edited);
                records.Add(edited);
                return edited;
            }
            EnsureMetadata(original);
            string originalHash = SemanticHash(original);
            string editedHash = SemanticHash(edited);
            bool changed = !string.Equals(originalHash, editedHash, StringComparison.OrdinalIgnoreCase);
            if (!IsOwnedByCurrentCustomer(original) && changed)
            {
                // The variant is a clone, so the caller's edited object itself is never added to
                // records.
                CustomDisciplineRecord variant = Clone(edited);
                variant.Id = Guid.NewGuid().ToString("N");
                variant.DisciplineId = NewDisciplineId();
                variant.OwnerCustomerId = W1703EditionConfig.CustomerId;
                // The origin fields link the variant to the discipline it was derived from,
                // through that record's owner and discipline id.
                variant.OriginCustomerId = original.OwnerCustomerId;
                variant.OriginDisciplineId = original.DisciplineId;
                // Inherited contributors are dropped; the variant starts out with only the current
                // customer.
                variant.ContributorCustomerIds = new List<string> { W1703EditionConfig.CustomerId };
                variant.CreatedAt = DateTime.Now;
                variant.ModifiedAt = variant.CreatedAt;
                variant.ImportedAt = DateTime.MinValue;
                variant.Revision = 1;
                variant.Hidden = false;
                EnsureMetadata(variant);
                records.Add(variant);
                createdVariant = true;
                return variant;
            }
            // The pre-edit state is captured at most once per revision number. Example: at
            // Revision 3 with no snapshot for 3, a snapshot is taken and the revision becomes 4.
            if (!original.HistoricalRevisions.Any(value => value != null && value.Revision == original.Revision))
                original.HistoricalRevisions.Add(W1101DisciplineRevisionSnapshot.Capture(original));
            // Only trimmed text, the scoring numbers and SortOrder are copied. The original keeps
            // its ids, owner, contributors, alternative names, PoolRevision and Hidden flag.
            CopyEditableFields(edited, original);
            original.ModifiedAt = DateTime.Now;
            original.Revision = Math.Max(1, original.Revision) + 1;
            // Refreshes SemanticHash after the content fields changed.
            EnsureMetadata(original);
            return original;
        }

        /// <summary>
        /// Hidden and RecordStatus do not enter the semantic hash, so hiding leaves content
        /// matching intact. The revision is raised without a history snapshot.
        /// </summary>
        internal static void Hide(CustomDisciplineRecord record)
        {
            if (record == null) return;
            EnsureMetadata(record);
            record.Hidden = true;
            record.RecordStatus = "ausgeblendet";
            record.ModifiedAt = DateTime.Now;
            record.Revision = Math.Max(1, record.Revision) + 1;
        }

        /// <summary>
        /// Reverses Hide, raising the revision again.
        /// </summary>
        internal static void Restore(CustomDisciplineRecord record)
        {
            if (record == null) return;
            EnsureMetadata(record);
            record.Hidden = false;
            record.RecordStatus = "aktiv";
            record.ModifiedAt = DateTime.Now;
            record.Revision = Math.Max(1, record.Revision) + 1;
        }

        /// <summary>
        /// Returns the lowercase hex SHA-256 of the written file. Any validation failure throws
        /// before a file is written.
        /// </summary>
        internal static string Export(string path, IEnumerable<CustomDisciplineRecord> selection)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException(W6400Text.T("OutputFileMissing"), "path");
            // Hidden and null entries are left out. A selection of only hidden records therefore
            // counts as empty.
            List<CustomDisciplineRecord> selected = (selection ?? Enumerable.Empty<CustomDisciplineRecord>()).Where(value => value != null && !value.Hidden).ToList();
            if (selected.Count == 0) throw new InvalidOperationException(W6400Text.T("NoVisibleDisciplineSelected"));
            if (selected.Count > MaximumRecords) throw new InvalidOperationException(W6400Text.T("TooManyDisciplines"));
            // CreatedUtc is taken once. It goes into both the envelope and the payload hash, so
            // both must carry the same value.
            var envelope = new W6400DisciplineEnvelope { ExporterCustomerId = W1703EditionConfig.CustomerId, CreatedUtc = DateTime.UtcNow };
            foreach (CustomDisciplineRecord record in selected)
            {
                // This changes the caller's records, and it may assign them new ids before they
                // are exported.
                EnsureMetadata(record);
                // One record holding text that looks like contact or license data aborts the whole
                // export.
                ValidateTransferText(record.Code, record.Name, record.WeaponType, record.Caliber, record.Distance, record.TimeText, record.Position, record.Target, record.Note, record.RuleVersion, record.PoolRevision);
                ValidateTransferText((record.AlternativeNames ?? new List<string>()).ToArray());
                W6400DisciplineTransfer transfer = ToTransfer(record);
                // Applies the same limits Import enforces, so an exported file will pass them too.
                // For example, a SeriesCount of 0 fails here.
                ValidateTransfer(transfer);
                envelope.Disciplines.Add(transfer);
            }
            // Computed only after every transfer has been added, because the hash covers the
            // sorted full list.
            envelope.PayloadSha256 = PayloadHash(envelope.ExporterCustomerId, envelope.CreatedUtc, envelope.Disciplines);
            WriteXmlAtomically(path, envelope);
            var generated = new FileInfo(path);
            if (!generated.Exists || generated.Length <= 0 || generated.Length > MaximumExchangeBytes) throw new InvalidDataException(W6400Text.T("GeneratedExchangeSizeInvalid"));
            // Reads the file back through the full import validation and checks that the stored
            // checksum survived the XML round trip.
            if (!string.Equals(ReadEnvelope(path).PayloadSha256, envelope.PayloadSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(W6400Text.T("ExchangeReadbackFailed"));
            return FileHash(path);
        }

        /// <summary>
        /// Imports every item without filtering by customer.
        /// </summary>
        internal static W6400DisciplineImportReport Import(string path, IList<CustomDisciplineRecord> target)
        {
            return Import(path, target, false);
        }

        /// <summary>
        /// Merges the file's disciplines into target and counts each outcome in the report. Because
        /// ReadEnvelope validates the whole file first, a bad file throws before target changes.
        /// </summary>
        internal static W6400DisciplineImportReport Import(string path, IList<CustomDisciplineRecord> target, bool onlyCurrentCustomer)
        {
            if (target == null) throw new ArgumentNullException("target");
            W6400DisciplineEnvelope envelope = ReadEnvelope(path);
            var report = new W6400DisciplineImportReport();
            // Normalizing the local records first makes sure their lists exist for the merge calls
            // below. This also changes them.
            foreach (CustomDisciplineRecord value in target.Where(value => value != null)) EnsureMetadata(value);
            foreach (W6400DisciplineTransfer item in envelope.Disciplines)
            {
                ValidateTransfer(item);
                // With the filter on, items whose owner and contributors are all other customers
                // are counted as skipped and not touched.
                if (onlyCurrentCustomer && !TransferBelongsToCurrentCustomer(item)) { report.SkippedByView++; continue; }
                CustomDisciplineRecord incoming = FromTransfer(item);
                // Valid discipline ids only use uppercase hex, so this case-insensitive lookup
                // finds the same matches an ordinal one would.
                CustomDisciplineRecord exactId = target.FirstOrDefault(value => value != null && string.Equals(value.DisciplineId, incoming.DisciplineId, StringComparison.OrdinalIgnoreCase));
                if (exactId != null)
                {
                    // Same id with different content is reported as a conflict. The local record
                    // is left exactly as it was.
                    if (!string.Equals(SemanticHash(exactId), SemanticHash(incoming), StringComparison.OrdinalIgnoreCase))
                    {
                        report.Conflicts++;
                        report.Messages.Add(W6400Text.F("ImportIdConflict", incoming.DisciplineId));
                        continue;
                    }
                    // Same id and same content: only new contributors and names are merged. The
                    // revision rises only when something was actually added.
                    if (MergeOrigins(exactId, incoming)) { exactId.ModifiedAt = DateTime.Now; exactId.Revision = Math.Max(1, exactId.Revision) + 1; report.ExactMerged++; }
                    else report.AlreadyPresent++;
                    continue;
                }
                // A different id with identical content counts as the same discipline. The
                // incoming name becomes an alternative name, and no second copy is added.
                CustomDisciplineRecord exactSemantic = target.FirstOrDefault(value => value != null && string.Equals(SemanticHash(value), SemanticHash(incoming), StringComparison.OrdinalIgnoreCase));
                if (exactSemantic != null)
                {
                    bool merged = MergeOrigins(exactSemantic, incoming);
                    if (!string.IsNullOrWhiteSpace(incoming.Name)
                        && !string.Equals(exactSemantic.Name, incoming.Name, StringComparison.CurrentCultureIgnoreCase)
                        && !exactSemantic.AlternativeNames.Contains(incoming.Name, StringComparer.CurrentCultureIgnoreCase))
                    { exactSemantic.AlternativeNames.Add(incoming.Name); merged = true; }
                    if (merged) { exactSemantic.ModifiedAt = DateTime.Now; exactSemantic.Revision = Math.Max(1, exactSemantic.Revision) + 1; report.ExactMerged++; }
                    else report.AlreadyPresent++;
                    continue;
                }
                // The similarity check only adds a message. The incoming record is still added as
                // its own variant.
                CustomDisciplineRecord similar = FindSimilar(target, incoming);
                if (similar != null)
                {
                    report.SimilarVariants++;
                    report.Messages.Add(W6400Text.F("SimilarVariantKept", incoming.Name, similar.Name, DescribeDifferences(similar, incoming)));
                }
                // Local bookkeeping restarts at import time, while DisciplineId, owner and origin
                // stay as in the file.
                incoming.Hidden = false;
                incoming.ImportedAt = DateTime.Now;
                incoming.CreatedAt = incoming.ImportedAt;
                incoming.ModifiedAt = incoming.ImportedAt;
                incoming.Revision = 1;
                // Recomputes the hash and fills in Id, SourceSystem and RecordStatus before the
                // record joins target.
                EnsureMetadata(incoming);
                target.Add(incoming);
                report.Added++;
            }
            return report;
        }

        /// <summary>
        /// Hashes only the content that defines a discipline. Code, Name, alternative names, ids,
        /// PoolRevision, SortOrder and timestamps are left out. Text goes through Normalize, so "
        /// 10  m" and "10 M" give the same hash. MaxPerShot 10.90 is formatted as "10.9". A null
        /// record yields "".
        /// </summary>
        internal static string SemanticHash(CustomDisciplineRecord record)
        {
            if (record == null) return "";
            var builder = new StringBuilder();
            AppendCanonical(builder, Normalize(record.WeaponType));
            AppendCanonical(builder, Normalize(record.Caliber));
            AppendCanonical(builder, Normalize(record.Distance));
            AppendCanonical(builder, record.SeriesCount.ToString(CultureInfo.InvariantCulture));
            AppendCanonical(builder, record.ShotsPerSeries.ToString(CultureInfo.InvariantCulture));
            AppendCanonical(builder, record.MaxPerShot.ToString("0.####", CultureInfo.InvariantCulture));
            AppendCanonical(builder, Normalize(record.TimeText));
            AppendCanonical(builder, Normalize(record.Position));
            AppendCanonical(builder, Normalize(record.Target));
            AppendCanonical(builder, Normalize(record.Note));
            AppendCanonical(builder, Normalize(record.RuleVersion));
            return Hash(Encoding.UTF8.GetBytes(builder.ToString()));
        }

        private static W6400DisciplineEnvelope ReadEnvelope(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException(W6400Text.T("ExchangeNotFound"), path);
            var info = new FileInfo(path);
            // The size is checked on the path and again on the open stream, in case the file
            // changes between the two.
            if (info.Length <= 0 || info.Length > MaximumExchangeBytes) throw new InvalidDataException(W6400Text.T("ExchangeSizeInvalid"));
            byte[] bytes;
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan))
            {
                if (input.Length <= 0 || input.Length > MaximumExchangeBytes)
                    throw new InvalidDataException(W6400Text.T("ExchangeSizeInvalid"));
                // The checked cast cannot overflow after the size check, since 10 MiB fits in an
                // int.
                bytes = new byte[checked((int)input.Length)];
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int read = input.Read(bytes, offset, bytes.Length - offset);
                    // A read returning nothing before the buffer is full means the file got
                    // shorter while it was being read.
                    if (read <= 0) throw new EndOfStreamException(W6400Text.T("ExchangeSizeInvalid"));
                    offset += read;
                }
                // Any extra byte means the file grew during the read. Either way the file is
                // refused.
                if (input.Length != bytes.Length || input.ReadByte() != -1) throw new InvalidDataException(W6400Text.T("ExchangeSizeInvalid"));
            }
            // DtdProcessing.Prohibit makes the reader throw on a DOCTYPE, and the null resolver
            // keeps external resources from being fetched.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaximumExchangeBytes };
            W6400DisciplineEnvelope envelope;
            using (var input = new MemoryStream(bytes, false))
            using (XmlReader reader = XmlReader.Create(input, settings))
                envelope = (W6400DisciplineEnvelope)new XmlSerializer(typeof(W6400DisciplineEnvelope)).Deserialize(reader);
            // The format marker must match exactly, including case.
            if (envelope == null || !string.Equals(envelope.Format, ExchangeFormat, StringComparison.Ordinal)) throw new InvalidDataException(W6400Text.T("ExchangeFormatUnsupported"));
            if (!IsValidCustomerId(envelope.ExporterCustomerId)) throw new InvalidDataException(W6400Text.T("ExporterIdInvalid"));
            if (envelope.CreatedUtc == DateTime.MinValue) throw new InvalidDataException(W6400Text.T("ExchangeCreatedInvalid"));
            // A file must hold between 1 and MaximumRecords items.
            if (envelope.Disciplines == null || envelope.Disciplines.Count == 0 || envelope.Disciplines.Count > MaximumRecords) throw new InvalidDataException(W6400Text.T("DisciplineCountInvalid"));
            // Ordinal comparison is enough here. Valid ids only contain uppercase hex, so no two
            // valid ids can differ only in case.
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (W6400DisciplineTransfer item in envelope.Disciplines)
            {
                ValidateTransfer(item);
                if (!identifiers.Add(item.DisciplineId)) throw new InvalidDataException(W6400Text.T("DuplicateDisciplineId"));
            }
            // The checksum must be 64 hex digits and match the recomputed hash. The recomputed
            // hash covers each item's SemanticHash, which ValidateTransfer has already checked.
            if (!Sha256Pattern.IsMatch(envelope.PayloadSha256 ?? "")) throw new InvalidDataException(W6400Text.T("ExchangeChecksumInvalid"));
            string expectedHash = PayloadHash(envelope.ExporterCustomerId, envelope.CreatedUtc, envelope.Disciplines);
            if (!string.Equals(expectedHash, envelope.PayloadSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(W6400Text.T("ExchangeChecksumInvalid"));
            return envelope;
        }

        /// <summary>
        /// Checks run in a fixed order and throw on the first failure, so that failure decides
        /// which message appears.
        /// </summary>
        private static void ValidateTransfer(W6400DisciplineTransfer item)
        {
            if (item == null) throw new InvalidDataException(W6400Text.T("EmptyExchangeRecord"));
            if (!IsValidDisciplineId(item.DisciplineId)) throw new InvalidDataException(W6400Text.T("DisciplineIdInvalid"));
            if (!IsValidCustomerId(item.OwnerCustomerId)) throw new InvalidDataException(W6400Text.T("OwnerIdInvalid"));
            bool hasOriginCustomer = !string.IsNullOrWhiteSpace(item.OriginCustomerId);
            bool hasOriginDiscipline = !string.IsNullOrWhiteSpace(item.OriginDisciplineId);
            // The same origin rule EnsureMetadata applies, but a violation throws here instead of
            // clearing the fields.
            if (hasOriginCustomer != hasOriginDiscipline
                || (hasOriginCustomer && (!IsValidCustomerId(item.OriginCustomerId)
                    || !IsValidDisciplineId(item.OriginDisciplineId)
                    || string.Equals(item.OriginDisciplineId, item.DisciplineId, StringComparison.OrdinalIgnoreCase))))
                throw new InvalidDataException(W6400Text.T("OriginIdInvalid"));
            // Code must be 1 to 80 and Name 1 to 160 non-blank characters.
            if (string.IsNullOrWhiteSpace(item.Code) || item.Code.Length > 80 || string.IsNullOrWhiteSpace(item.Name) || item.Name.Length > 160) throw new InvalidDataException(W6400Text.T("DisciplineNameInvalid"));
            // The other text fields may be null or empty. Only their lengths are limited.
            if ((item.WeaponType ?? "").Length > 160 || (item.Caliber ?? "").Length > 160 || (item.Distance ?? "").Length > 160 || (item.TimeText ?? "").Length > 240 || (item.Position ?? "").Length > 240 || (item.Target ?? "").Length > 240 || (item.Note ?? "").Length > 4000 || (item.RuleVersion ?? "").Length > 160 || (item.PoolRevision ?? "").Length > 160) throw new InvalidDataException(W6400Text.T("TransferFieldInvalid"));
            // Contributors must be present, valid, free of case-insensitive duplicates, and
            // include the owner. Compatibility ids are not mapped here.
            if (item.ContributorCustomerIds == null || item.ContributorCustomerIds.Count > MaximumAssociations
                || item.ContributorCustomerIds.Any(value => !IsValidCustomerId(value))
                || item.ContributorCustomerIds.Distinct(StringComparer.OrdinalIgnoreCase).Count() != item.ContributorCustomerIds.Count
                || !item.ContributorCustomerIds.Contains(item.OwnerCustomerId, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException(W6400Text.T("ContributorIdInvalid"));
            // Alternative names must already be trimmed, non-blank, at most 160 characters and
            // distinct ignoring case.
            if (item.AlternativeNames == null || item.AlternativeNames.Count > MaximumAssociations
                || item.AlternativeNames.Any(value => string.IsNullOrWhiteSpace(value)
                    || value.Length > 160
                    || !string.Equals(value, value.Trim(), StringComparison.Ordinal))
                || item.AlternativeNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != item.AlternativeNames.Count)
                throw new InvalidDataException(W6400Text.T("AlternativeNameInvalid"));
            // SeriesCount must be 1 to 100, ShotsPerSeries 1 to 500, and MaxPerShot above 0 and at
            // most 100.
            if (item.SeriesCount < 1 || item.SeriesCount > 100 || item.ShotsPerSeries < 1 || item.ShotsPerSeries > 500 || item.MaxPerShot <= 0m || item.MaxPerShot > 100m) throw new InvalidDataException(W6400Text.T("ScoringInvalid"));
            ValidateTransferText(item.Code, item.Name, item.WeaponType, item.Caliber, item.Distance, item.TimeText, item.Position, item.Target, item.Note, item.RuleVersion, item.PoolRevision);
            ValidateTransferText(item.AlternativeNames.ToArray());
            // The content hash is recomputed from the item's own fields, so content changed
            // without updating its hash is rejected.
            string semantic = SemanticHash(FromTransfer(item));
            if (!Sha256Pattern.IsMatch(item.SemanticHash ?? "") || !string.Equals(semantic, item.SemanticHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(W6400Text.T("SemanticChecksumInvalid"));
        }

        /// <summary>
        /// The values are joined with newlines, so eleven fields add ten characters to the 4200
        /// limit. That combined limit is tighter than the sum of the per-field limits, for example
        /// a 4000-character Note leaves about 190 characters for the other fields.
        /// </summary>
        private static void ValidateTransferText(params string[] values)
        {
            string combined = string.Join("\n", values ?? new string[0]);
            if (combined.Length > 4200) throw new InvalidDataException(W6400Text.T("FreeTextTooLong"));
            if (EmailPattern.IsMatch(combined) || PhonePattern.IsMatch(combined) || LicensePattern.IsMatch(combined)) throw new InvalidDataException(W6400Text.T("PersonalDataInText"));
        }

        /// <summary>
        /// Same test as IsSubmittedByCurrentCustomer, applied to a transfer item. Null gives false.
        /// </summary>
        private static bool TransferBelongsToCurrentCustomer(W6400DisciplineTransfer item)
        {
            if (item == null) return false;
            return IsCurrentCustomerId(item.OwnerCustomerId)
                || (item.ContributorCustomerIds != null && item.ContributorCustomerIds.Any(IsCurrentCustomerId));
        }

        /// <summary>
        /// Returns the first record with a different id that shares a normalized Code, or a
        /// normalized Name, or both weapon type and distance. In the last case the target must also
        /// match, but only when the incoming record names one. Import calls this only after the id
        /// and content matches failed.
        /// </summary>
        private static CustomDisciplineRecord FindSimilar(IEnumerable<CustomDisciplineRecord> target, CustomDisciplineRecord incoming)
        {
            string code = Normalize(incoming.Code);
            string name = Normalize(incoming.Name);
            string weapon = Normalize(incoming.WeaponType);
            string distance = Normalize(incoming.Distance);
            string targetName = Normalize(incoming.Target);
            return (target ?? Enumerable.Empty<CustomDisciplineRecord>()).FirstOrDefault(item => item != null
                && !string.Equals(item.DisciplineId, incoming.DisciplineId, StringComparison.OrdinalIgnoreCase)
                && ((!string.IsNullOrWhiteSpace(code) && code == Normalize(item.Code))
                    || (!string.IsNullOrWhiteSpace(name) && name == Normalize(item.Name))
                    || (!string.IsNullOrWhiteSpace(weapon) && !string.IsNullOrWhiteSpace(distance)
                        && weapon == Normalize(item.WeaponType) && distance == Normalize(item.Distance)
                        && (string.IsNullOrWhiteSpace(targetName) || targetName == Normalize(item.Target)))));
        }

        /// <summary>
        /// Lists localized labels of the fields that differ. Text fields are compared after
        /// Normalize, so differences only in case or spacing are not reported.
        /// </summary>
        private static string DescribeDifferences(CustomDisciplineRecord left, CustomDisciplineRecord right)
        {
            var fields = new List<string>();
            AddDifference(fields, "Kürzel", left.Code, right.Code);
            AddDifference(fields, "Bezeichnung", left.Name, right.Name);
            AddDifference(fields, "Waffenart", left.WeaponType, right.WeaponType);
            AddDifference(fields, "Kaliber", left.Caliber, right.Caliber);
            AddDifference(fields, "Entfernung", left.Distance, right.Distance);
            if (left.SeriesCount != right.SeriesCount) fields.Add(W500Localization.ProgramText("Serien"));
            if (left.ShotsPerSeries != right.ShotsPerSeries) fields.Add(W500Localization.ProgramText("Schüsse je Serie"));
            if (left.MaxPerShot != right.MaxPerShot) fields.Add(W500Localization.ProgramText("Max. je Schuss"));
            AddDifference(fields, "Zeit", left.TimeText, right.TimeText);
            AddDifference(fields, "Anschlag", left.Position, right.Position);
            AddDifference(fields, "Scheibe", left.Target, right.Target);
            AddDifference(fields, "Bemerkung", left.Note, right.Note);
            if (!string.Equals(Normalize(left.RuleVersion), Normalize(right.RuleVersion), StringComparison.Ordinal)) fields.Add(W6400Text.T("FieldRuleVersion"));
            return fields.Count == 0 ? W6400Text.T("UnspecifiedDifference") : string.Join(", ", fields);
        }

        /// <summary>
        /// Adds the localized label when the normalized values differ.
        /// </summary>
        private static void AddDifference(ICollection<string> fields, string label, string left, string right)
        {
            if (!string.Equals(Normalize(left), Normalize(right), StringComparison.Ordinal)) fields.Add(W500Localization.ProgramText(label));
        }

        /// <summary>
        /// Only exchange fields leave the installation. Id, timestamps, Hidden, SortOrder,
        /// SourceSystem, RecordStatus and history are never exported. SemanticHash is freshly
        /// computed, not taken from the stored value.
        /// </summary>
        private static W6400DisciplineTransfer ToTransfer(CustomDisciplineRecord source)
        {
            return new W6400DisciplineTransfer
            {
                DisciplineId = source.DisciplineId,
                OwnerCustomerId = source.OwnerCustomerId,
                OriginCustomerId = source.OriginCustomerId,
                OriginDisciplineId = source.OriginDisciplineId,
                ContributorCustomerIds = new List<string>(source.ContributorCustomerIds ?? new List<string>()),
                AlternativeNames = new List<string>(source.AlternativeNames ?? new List<string>()),
                Code = source.Code,
                Name = source.Name,
                WeaponType = source.WeaponType,
                Caliber = source.Caliber,
                Distance = source.Distance,
                SeriesCount = source.SeriesCount,
                ShotsPerSeries = source.ShotsPerSeries,
                MaxPerShot = source.MaxPerShot,
                TimeText = source.TimeText,
                Position = source.Position,
                Target = source.Target,
                Note = source.Note,
                RuleVersion = source.RuleVersion,
                PoolRevision = source.PoolRevision,
                SemanticHash = SemanticHash(source)
            };
        }

        /// <summary>
        /// Null origins become "", matching how EnsureMetadata stores an absent origin. Id and
        /// timestamps stay at their defaults until Import or EnsureMetadata fills them.
        /// </summary>
        private static CustomDisciplineRecord FromTransfer(W6400DisciplineTransfer source)
        {
            return new CustomDisciplineRecord
            {
                DisciplineId = source.DisciplineId,
                OwnerCustomerId = source.OwnerCustomerId,
                OriginCustomerId = source.OriginCustomerId ?? "",
                OriginDisciplineId = source.OriginDisciplineId ?? "",
                ContributorCustomerIds = new List<string>(source.ContributorCustomerIds ?? new List<string>()),
                AlternativeNames = new List<string>(source.AlternativeNames ?? new List<string>()),
                Code = source.Code,
                Name = source.Name,
                WeaponType = source.WeaponType,
                Caliber = source.Caliber,
                Distance = source.Distance,
                SeriesCount = source.SeriesCount,
                ShotsPerSeries = source.ShotsPerSeries,
                MaxPerShot = source.MaxPerShot,
                TimeText = source.TimeText,
                Position = source.Position,
                Target = source.Target,
                Note = source.Note,
                RuleVersion = source.RuleVersion,
                PoolRevision = source.PoolRevision,
                SemanticHash = source.SemanticHash
            };
        }

        /// <summary>
        /// Gives the clone new lists and copies each snapshot through Copy(). Null snapshots are
        /// dropped.
        /// </summary>
        private static CustomDisciplineRecord Clone(CustomDisciplineRecord source)
        {
            var clone = new CustomDisciplineRecord
            {
                HistoricalRevisions = (source.HistoricalRevisions ?? new List<W1101DisciplineRevisionSnapshot>())
                    .Where(value => value != null)
                    .Select(value => value.Copy())
                    .ToList(),
                Id = source.Id,
                DisciplineId = source.DisciplineId,
                OwnerCustomerId = source.OwnerCustomerId,
                OriginCustomerId = source.OriginCustomerId,
                OriginDisciplineId = source.OriginDisciplineId,
                ContributorCustomerIds = new List<string>(source.ContributorCustomerIds ?? new List<string>()),
                AlternativeNames = new List<string>(source.AlternativeNames ?? new List<string>())
            };
            // Text fields come out trimmed, with null turned into "". The stored SemanticHash
            // copied below still matches, because the hash normalizes text anyway.
            CopyEditableFields(source, clone);
            clone.Hidden = source.Hidden;
            clone.ImportedAt = source.ImportedAt;
            clone.PoolRevision = source.PoolRevision;
            clone.SemanticHash = source.SemanticHash;
            clone.SortOrder = source.SortOrder;
            clone.CreatedAt = source.CreatedAt;
            clone.ModifiedAt = source.ModifiedAt;
            clone.Revision = source.Revision;
            clone.SourceSystem = source.SourceSystem;
            clone.RecordStatus = source.RecordStatus;
            return clone;
        }

        /// <summary>
        /// Nulls become "" and every text value is trimmed. The numeric scoring fields and
        /// SortOrder are copied unchanged.
        /// </summary>
        private static void CopyEditableFields(CustomDisciplineRecord source, CustomDisciplineRecord target)
        {
            target.Code = (source.Code ?? "").Trim();
            target.Name = (source.Name ?? "").Trim();
            target.WeaponType = (source.WeaponType ?? "").Trim();
            target.Caliber = (source.Caliber ?? "").Trim();
            target.Distance = (source.Distance ?? "").Trim();
            target.SeriesCount = source.SeriesCount;
            target.ShotsPerSeries = source.ShotsPerSeries;
            target.MaxPerShot = source.MaxPerShot;
            target.TimeText = (source.TimeText ?? "").Trim();
            target.Position = (source.Position ?? "").Trim();
            target.Target = (source.Target ?? "").Trim();
            target.Note = (source.Note ?? "").Trim();
            target.RuleVersion = (source.RuleVersion ?? "").Trim();
            target.SortOrder = source.SortOrder;
        }

        /// <summary>
        /// Adds the source's contributors and owner, then its alternative names and name, to target
        /// when missing. It returns whether anything was added. Both records are normalized first,
        /// so both may be changed.
        /// </summary>
        private static bool MergeOrigins(CustomDisciplineRecord target, CustomDisciplineRecord source)
        {
            EnsureMetadata(target);
            EnsureMetadata(source);
            bool changed = false;
            foreach (string customer in (source.ContributorCustomerIds ?? new List<string>()).Concat(new[] { source.OwnerCustomerId }).Where(IsValidCustomerId))
            {
                if (!target.ContributorCustomerIds.Contains(customer, StringComparer.OrdinalIgnoreCase))
                {
                    if (target.ContributorCustomerIds.Count >= MaximumAssociations) throw new InvalidDataException(W6400Text.T("ContributorIdInvalid"));
                    target.ContributorCustomerIds.Add(customer); changed = true;
                }
            }
            foreach (string name in (source.AlternativeNames ?? new List<string>()).Concat(new[] { source.Name }).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()))
            {
                // A name equal to the target's main name is not added again as an alternative.
                if (!string.Equals(target.Name, name, StringComparison.CurrentCultureIgnoreCase)
                    && !target.AlternativeNames.Contains(name, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (target.AlternativeNames.Count >= MaximumAssociations) throw new InvalidDataException(W6400Text.T("AlternativeNameInvalid"));
                    target.AlternativeNames.Add(name); changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Items are sorted by DisciplineId and each list is sorted too, so neither the element
        /// order in the file nor the list order changes the hash. The time is written with seven
        /// fractional digits and a "Z" suffix, so any tick difference changes the hash.
        /// </summary>
        private static string PayloadHash(string exporterCustomerId, DateTime createdUtc, IEnumerable<W6400DisciplineTransfer> values)
        {
            var builder = new StringBuilder();
            var ordered = (values ?? Enumerable.Empty<W6400DisciplineTransfer>()).OrderBy(value => value.DisciplineId, StringComparer.Ordinal).ToList();
            AppendCanonical(builder, ExchangeFormat);
            AppendCanonical(builder, exporterCustomerId);
            AppendCanonical(builder, createdUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture));
            AppendCanonical(builder, ordered.Count.ToString(CultureInfo.InvariantCulture));
            foreach (W6400DisciplineTransfer value in ordered)
            {
                AppendCanonical(builder, value.DisciplineId);
                AppendCanonical(builder, value.OwnerCustomerId);
                AppendCanonical(builder, value.OriginCustomerId);
                AppendCanonical(builder, value.OriginDisciplineId);
                AppendCanonical(builder, value.Code);
                AppendCanonical(builder, value.Name);
                AppendCanonical(builder, value.WeaponType);
                AppendCanonical(builder, value.Caliber);
                AppendCanonical(builder, value.Distance);
                AppendCanonical(builder, value.SeriesCount.ToString(CultureInfo.InvariantCulture));
                AppendCanonical(builder, value.ShotsPerSeries.ToString(CultureInfo.InvariantCulture));
                AppendCanonical(builder, value.MaxPerShot.ToString("0.####", CultureInfo.InvariantCulture));
                AppendCanonical(builder, value.TimeText);
                AppendCanonical(builder, value.Position);
                AppendCanonical(builder, value.Target);
                AppendCanonical(builder, value.Note);
                AppendCanonical(builder, value.RuleVersion);
                AppendCanonical(builder, value.PoolRevision);
                AppendCanonical(builder, value.SemanticHash);
                AppendCanonicalList(builder, value.ContributorCustomerIds);
                AppendCanonicalList(builder, value.AlternativeNames);
            }
            return Hash(Encoding.UTF8.GetBytes(builder.ToString()));
        }

        /// <summary>
        /// Each value is length-prefixed, so field boundaries cannot shift. "ab","c" gives
        /// "2:ab;1:c;" while "a","bc" gives "1:a;2:bc;". Null is written like "".
        /// </summary>
        private static void AppendCanonical(StringBuilder target, string value)
        {
            string safe = value ?? "";
            target.Append(safe.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(safe).Append(';');
        }

        /// <summary>
        /// The count comes first, then the sorted values, so ["b","a"] and ["a","b"] hash the same.
        /// Letter case still matters.
        /// </summary>
        private static void AppendCanonicalList(StringBuilder target, IEnumerable<string> values)
        {
            List<string> ordered = (values ?? Enumerable.Empty<string>()).OrderBy(value => value, StringComparer.Ordinal).ToList();
            AppendCanonical(target, ordered.Count.ToString(CultureInfo.InvariantCulture));
            foreach (string value in ordered) AppendCanonical(target, value);
        }

        /// <summary>
        /// Writes UTF-8 without a byte order mark to a uniquely named temporary file beside the
        /// target, then swaps it in. The finally block removes the temporary file if any step
        /// fails.
        /// </summary>
        private static void WriteXmlAtomically(string path, W6400DisciplineEnvelope envelope)
        {
            string fullPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException(W6400Text.T("TargetFolderInvalid"));
            Directory.CreateDirectory(directory);
            string temp = fullPath + ".neu-" + Guid.NewGuid().ToString("N");
            try
            {
                var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, NewLineChars = "\r\n" };
                using (XmlWriter writer = XmlWriter.Create(temp, settings)) new XmlSerializer(typeof(W6400DisciplineEnvelope)).Serialize(writer, envelope);
                // An empty result throws before the target is touched, so an existing file stays
                // as it was.
                using (var readback = new FileStream(temp, FileMode.Open, FileAccess.Read, FileShare.Read)) if (readback.Length <= 0) throw new InvalidDataException(W6400Text.T("GeneratedExchangeEmpty"));
                // File.Replace with a null backup path keeps no copy of the previous file.
                if (File.Exists(fullPath)) File.Replace(temp, fullPath, null);
                else File.Move(temp, fullPath);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Hashes the file's bytes as stored on disk.
        /// </summary>
        private static string FileHash(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create()) return ToHex(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the given bytes.
        /// </summary>
        private static string Hash(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return ToHex(sha.ComputeHash(bytes));
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 gives 64 characters.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            foreach (byte value in bytes) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
            return builder.ToString();
        }

        /// <summary>
        /// GUID "N" format gives 32 lowercase hex digits. They are uppercased to satisfy
        /// DisciplineIdPattern.
        /// </summary>
        private static string NewDisciplineId()
        {
            return "FD-" + Guid.NewGuid().ToString("N").ToUpperInvariant();
        }

        private static bool IsValidDisciplineId(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && string.Equals(value, value.Trim(), StringComparison.Ordinal)
                && DisciplineIdPattern.IsMatch(value);
        }

        private static bool IsValidCustomerId(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && string.Equals(value, value.Trim(), StringComparison.Ordinal)
                && CustomerIdPattern.IsMatch(value);
        }

        /// <summary>
        /// Blanks are dropped, values trimmed, and the predicate applied to the trimmed value. The
        /// first of any case-insensitive duplicates is kept in original order. If too many remain,
        /// it throws before the list is changed. A null list is ignored.
        /// </summary>
        private static void NormalizeStringList(List<string> values, Func<string, bool> predicate, int maximum, string errorKey)
        {
            if (values == null) return;
            List<string> normalized = values.Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim()).Where(predicate).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (normalized.Count > maximum) throw new InvalidDataException(W6400Text.T(errorKey));
            values.Clear(); values.AddRange(normalized);
        }

        /// <summary>
        /// True when both origin fields are empty, or both are valid and the origin is not the
        /// record's own discipline id.
        /// </summary>
        private static bool OriginPairIsValid(CustomDisciplineRecord record)
        {
            bool hasCustomer = !string.IsNullOrWhiteSpace(record.OriginCustomerId);
            bool hasDiscipline = !string.IsNullOrWhiteSpace(record.OriginDisciplineId);
            if (!hasCustomer && !hasDiscipline) return true;
            return hasCustomer && hasDiscipline && IsValidCustomerId(record.OriginCustomerId)
                && IsValidDisciplineId(record.OriginDisciplineId)
                && !string.Equals(record.OriginDisciplineId, record.DisciplineId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Maps the compatibility id, in any case, to the current id, but only when the two differ.
        /// Every other value passes through unchanged, with null becoming "".
        /// </summary>
        private static string NormalizeCurrentCustomerId(string value)
        {
            string current = W1703EditionConfig.CustomerId;
            string compatibility = W1703EditionConfig.CompatibilityCustomerId;
            if (!string.Equals(current, compatibility, StringComparison.OrdinalIgnoreCase)
                && string.Equals(value, compatibility, StringComparison.OrdinalIgnoreCase)) return current;
            return value ?? "";
        }

        /// <summary>
        /// Matches the current id, or the compatibility id when it differs from the current one,
        /// ignoring case.
        /// </summary>
        private static bool IsCurrentCustomerId(string value)
        {
            string current = W1703EditionConfig.CustomerId;
            string compatibility = W1703EditionConfig.CompatibilityCustomerId;
            return string.Equals(value, current, StringComparison.OrdinalIgnoreCase)
                || (!string.Equals(current, compatibility, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(value, compatibility, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Trims, uppercases with invariant rules and collapses whitespace runs to one space. For
        /// example, " 10   m " becomes "10 M".
        /// </summary>
        private static string Normalize(string value)
        {
            return Regex.Replace((value ?? "").Trim().ToUpperInvariant(), @"\s+", " ");
        }
    }
}
