/*
 * Defines the data shapes for exchanging free disciplines and for reporting on an import.
 * W6400DisciplineTransfer holds one discipline's rules, ownership and provenance ids, alternative
 * names and hash or revision strings. W6400DisciplineEnvelope wraps a list of these records for
 * XML serialization, together with a format marker, the exporter's id, a creation time and a
 * SHA-256 string for the payload. W6400DisciplineImportReport collects per-outcome counters and
 * messages during an import and renders them as a localized summary.
 */
#pragma warning disable CS0162
#pragma warning disable CS0168
#pragma warning disable CS0169
#pragma warning disable CS0219
#pragma warning disable CS0414
#pragma warning disable SYSLIB0014

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    /// <summary>
    /// One discipline as it travels between installations; all members are public get/set
    /// properties, so XmlSerializer can write and read each of them.
    /// </summary>
    [Serializable]
    public sealed class W6400DisciplineTransfer
    {
        public string DisciplineId { get; set; }
        public string OwnerCustomerId { get; set; }
        public string OriginCustomerId { get; set; }
        public string OriginDisciplineId { get; set; }
        public List<string> ContributorCustomerIds { get; set; }
        public List<string> AlternativeNames { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string WeaponType { get; set; }
        public string Caliber { get; set; }
        public string Distance { get; set; }
        public int SeriesCount { get; set; }
        public int ShotsPerSeries { get; set; }
        public decimal MaxPerShot { get; set; }
        public string TimeText { get; set; }
        public string Position { get; set; }
        public string Target { get; set; }
        public string Note { get; set; }
        public string RuleVersion { get; set; }
        public string PoolRevision { get; set; }
        public string SemanticHash { get; set; }

        /// <summary>
        /// Both lists start empty, so readers need no null check unless a caller later assigns
        /// null.
        /// </summary>
        public W6400DisciplineTransfer()
        {
            ContributorCustomerIds = new List<string>();
            AlternativeNames = new List<string>();
        }
    }

    /// <summary>
    /// The XmlRoot and XmlArrayItem attributes fix the element names WFreieDisziplinen and
    /// Disziplin, so files depend on these exact names.
    /// </summary>
    [Serializable]
    [XmlRoot("WFreieDisziplinen")]
    public sealed class W6400DisciplineEnvelope
    {
        public string Format { get; set; }
        public string ExporterCustomerId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string PayloadSha256 { get; set; }
        [XmlArrayItem("Disziplin")]
        public List<W6400DisciplineTransfer> Disciplines { get; set; }

        public W6400DisciplineEnvelope()
        {
            // This default applies to new envelopes; when deserializing, XmlSerializer runs this
            // constructor and then overwrites Format with the value from the file if the file
            // contains one.
            Format = "W-FREIE-DISZIPLINEN-1";
            Disciplines = new List<W6400DisciplineTransfer>();
        }
    }

    /// <summary>
    /// Counters are plain fields, incremented directly by the import code, one per outcome
    /// category.
    /// </summary>
    internal sealed class W6400DisciplineImportReport
    {
        internal readonly List<string> Messages = new List<string>();
        internal int Added;
        internal int ExactMerged;
        internal int AlreadyPresent;
        internal int SimilarVariants;
        internal int SkippedByView;
        internal int Conflicts;

        /// <summary>
        /// Each line pairs a label from W6400Text.T with a count in the current culture. Messages
        /// are capped at 20: with 25 messages, 20 are listed, followed by a "MoreMessages: 5" line.
        /// TrimEnd drops the trailing newline.
        /// </summary>
        internal string ToDisplayText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(W6400Text.T("ImportComplete"));
            sb.AppendLine();
            sb.AppendLine(W6400Text.T("ImportAdded") + ": " + Added.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine(W6400Text.T("ImportExactMerged") + ": " + ExactMerged.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine(W6400Text.T("ImportAlreadyPresent") + ": " + AlreadyPresent.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine(W6400Text.T("ImportSimilar") + ": " + SimilarVariants.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine(W6400Text.T("ImportSkippedView") + ": " + SkippedByView.ToString(CultureInfo.CurrentCulture));
            sb.AppendLine(W6400Text.T("ImportConflicts") + ": " + Conflicts.ToString(CultureInfo.CurrentCulture));
            if (Messages.Count > 0)
            {
                sb.AppendLine();
                foreach (string msg in Messages.Take(20)) sb.AppendLine("- " + msg);
                if (Messages.Count > 20) sb.AppendLine("- " + W6400Text.T("MoreMessages") + ": " + (Messages.Count - 20).ToString(CultureInfo.CurrentCulture));
            }
            return sb.ToString().TrimEnd();
        }
    }
}
