/*
 * Plain data holders for a signed document catalog and its entries, the outcome of a document
 * replacement, a snapshot of a document tree with per-file hashes, a classification of the
 * document root, commit diagnostics and an update journal. Only the catalog has behavior: it can
 * look up one entry by language code and role. All fields are internal and mutable, so whatever
 * code fills them decides whether they are consistent.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Remoting;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Media;
using System.Net.Mail;
using System.Web;
using System.Timers;


namespace SchiesssportManagerW
{
    /// <summary>A signed compact document payload descriptor.</summary>
    internal sealed class W6328DocumentDescriptor
    {
        internal string LanguageCode = "";
        internal string Role = "";
        internal string RelativePath = "";
        internal string FullPath = "";
        internal string Sha256 = "";
        internal long Size;
        internal int Pages;
    }

    /// <summary>A verified signed compact-document catalog.</summary>
    internal sealed class W6328DocumentCatalog
    {
        internal Version MinimumInternalVersion = new Version(0, 0, 0, 0);
        internal long Revision;
        internal string ManifestSha256 = "";
        internal byte[] ManifestBytes = new byte[0];
        internal byte[] SignatureBytes = new byte[0];
        internal readonly List<W6328DocumentDescriptor> Documents = new List<W6328DocumentDescriptor>();

        /// <summary>
        /// Scans the list in order and matches both keys ordinally, so case counts: "de" does not
        /// match an entry with "DE". The first match wins, so a later entry with the same language
        /// and role is never returned. When nothing matches, the method returns null.
        /// </summary>
        internal W6328DocumentDescriptor Find(string languageCode, string role)
        {
            foreach (W6328DocumentDescriptor d in Documents)
                if (string.Equals(d.LanguageCode, languageCode, StringComparison.Ordinal) && string.Equals(d.Role, role, StringComparison.Ordinal))
                    return d;
            return null;
        }
    }

    /// <summary>Result returned by the controlled shadow document replacement.</summary>
    internal sealed class W6328DocumentUpdateResult
    {
        internal bool Recognized;
        internal bool Success;
        internal bool AlreadyInstalled;
        internal bool RepairedDocumentRoot;
        internal bool RepairCleanupComplete;
        internal long Revision;
        internal string RepairBackupPath = "";
        internal string Message = "";
    }

    /// <summary>One already verified signed repair-source document or supported source file.</summary>
    internal sealed class W6330RepairFile
    {
        internal string RelativePath = "";
        internal string FullPath = "";
        internal string Sha256 = "";
        internal long Size;
    }

    /// <summary>A complete rejected document tree snapshotted before a verified document copy replaces it.</summary>
    internal sealed class W6330RepairSnapshot
    {
        /// <summary>
        /// Stored beside the file list, and nothing here recomputes it from the files' Size values.
        /// </summary>
        internal long TotalBytes;
        internal readonly List<string> Directories = new List<string>();
        internal readonly List<W6330RepairFile> Files = new List<W6330RepairFile>();
        internal string TreeSha256 = "";
    }

    /// <summary>Classification of Documents before W6330 signature verification.</summary>
    internal sealed class W6330DocumentRootState
    {
        internal bool Exists;
        internal bool Empty;
        internal bool Repair;
        internal W6328DocumentCatalog SignedCatalog;
        internal W6330RepairSnapshot RepairSnapshot;
    }

    /// <summary>Commit diagnostics.</summary>
    internal sealed class W6330CommitResult
    {
        internal bool Repaired;
        /// <summary>
        /// Starts true, unlike the other flags here, so a commit that records nothing about cleanup
        /// reports it as complete.
        /// </summary>
        internal bool CleanupComplete = true;
        internal string RepairBackupPath = "";
    }

    /// <summary>W6330 document-update journal, including the old legacy-v1 marker recognized during recovery.</summary>
    internal sealed class W6330TransactionJournal
    {
        internal bool Legacy;
        internal string Token = "";
        internal string Phase = "";
        internal string PreviousState = "";
        internal string PreviousHash = "";
    }
}
