/*
 * Keeps one installation guard per process, which holds a read lease on a lock file in the
 * INSTALLATION folder under the product root. Acquire creates the folder and the file and
 * registers the guard. Check verifies the active guard under the same lock that Acquire and
 * Dispose use. A check fails if the lease cannot be read, if the file is gone or if the file can
 * be opened exclusively, and any failure poisons the guard so that every later Check throws.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SchiesssportManagerW
{
    internal sealed class W2520InstallationGuard : IDisposable
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// At most one guard is active at a time; Acquire throws while this is set, and only
        /// Dispose of that guard clears it.
        /// </summary>
        private static W2520InstallationGuard active;
        private readonly string path;
        private FileStream lease;
        private bool poisoned;

        private W2520InstallationGuard(string lockPath)
        {
            path = lockPath;
            // FileShare.Read lets others read the file but not open it for writing, which is why
            // Verify's exclusive open is expected to fail while the lease is held.
            lease = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read,
                                   FileShare.Read);
        }

        internal static W2520InstallationGuard Acquire(string productRoot)
        {
            lock (Gate)
            {
                if (active != null)
                    throw new InvalidOperationException(
                        "Die W-Installationssperre ist bereits aktiv.");
                string folder = Path.Combine(productRoot, "INSTALLATION");
                Directory.CreateDirectory(folder);
                active = new W2520InstallationGuard(
                    Path.Combine(folder, "W-INSTALLATION.lock"));
                return active;
            }
        }

        internal static void Check()
        {
            lock (Gate)
            {
                if (active != null)
                    active.Verify();
            }
        }

        private void Verify()
        {
            if (poisoned || lease == null)
                throw new IOException(
                    "Die Verbindung zum W-Installationsordner wurde unterbrochen. Bitte W schließen, Verbindung wiederherstellen und W neu starten.");
            try
            {
                // Reading through the lease exercises the open handle, so a broken handle throws
                // here; on an empty file ReadByte only returns -1.
                lease.Position = 0;
                lease.ReadByte();
                if (!File.Exists(path))
                    throw new IOException("Die W-Installationssperre fehlt.");
                // If the exclusive open succeeds, the lease no longer blocks the file, so the lock
                // counts as lost.
                bool exclusive = false;
                try
                {
                    using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite,
                                          FileShare.None))
                    {
                        exclusive = true;
                    }
                }
                catch (IOException)
                {
                    // The guard's own lease blocks exclusive access. That is the
                    // expected, healthy case while this guard is active.
                }
                if (exclusive)
                    throw new IOException(
                        "Die W-Installationssperre ist verloren gegangen.");
            }
            catch
            {
                // poisoned is never reset; after a failure, only Dispose followed by a new Acquire
                // gives a working guard.
                poisoned = true;
                throw;
            }
        }

        public void Dispose()
        {
            lock (Gate)
            {
                if (lease != null)
                {
                    lease.Dispose();
                    lease = null;
                }
                // ReferenceEquals keeps a disposed guard from clearing another guard's slot, and
                // the null check on lease makes a second Dispose harmless.
                if (ReferenceEquals(active, this)) active = null;
            }
        }
    }
}
