/*
 * Holds what a club commit produced, and an exception that keeps the write-blocked flag next to
 * its message and inner cause.
 */
using System;

namespace SchiesssportManagerW
{
    internal sealed class W2510ClubCommitResult
    {
        internal string BackupPath = "";
        internal string Warning = "";
        internal AppData Data;
        internal AppData EditorCopy;
        internal AppData OtherEditorCopy;
        internal long Generation;
        internal bool WriteBlocked;
        /// <summary>
        /// The warning is added after a blank line only when it is non-empty, so an empty warning
        /// leaves just the backup path.
        /// </summary>
        internal string Receipt { get { return BackupPath + (Warning.Length == 0 ? "" : "\r\n\r\n" + Warning); } }
    }

    internal sealed class W2510ClubCommitException : InvalidOperationException
    {
        internal readonly bool WriteBlocked;

        internal W2510ClubCommitException(string message, Exception inner, bool writeBlocked) : base(message, inner)
        {
            WriteBlocked = writeBlocked;
        }
    }
}
