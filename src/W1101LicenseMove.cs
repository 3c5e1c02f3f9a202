using System;
using System.IO;
using System.Text;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Licence move from an old W1 to a new one. W6320ProLicense.Initialize hands over the licence
    /// folder and the installation id. An installation that was deactivated for a move keeps a
    /// marker in that folder and stays deactivated: the old licence file does not reopen it and no
    /// new demo period starts.
    /// </summary>
    internal static class W1101LicenseMove
    {
        private const string DeactivationMarkerFileName = "lizenzumzug-w1101.dat";
        private static readonly object Gate = new object();
        private static string root = "";
        private static string installationId = "";

        internal static string Root { get { lock (Gate) return root; } }
        internal static string InstallationId { get { lock (Gate) return installationId; } }

        internal static void Initialize(string dataRoot, string id)
        {
            lock (Gate)
            {
                root = dataRoot ?? "";
                installationId = id ?? "";
            }
        }

        /// <summary>
        /// Any marker counts, readable or not, so a damaged marker cannot reactivate the
        /// installation.
        /// </summary>
        internal static bool IsDeactivated
        {
            get
            {
                string folder = Root;
                return folder.Length > 0 && File.Exists(Path.Combine(folder, DeactivationMarkerFileName));
            }
        }

        internal static string CreateFreshInstallationId(string dataRoot)
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Reads the id an earlier universal build left in W1-INSTALLATIONS-ID.txt. Anything but one
        /// canonical id throws, so a damaged file never leads to a fresh id.
        /// </summary>
        internal static string ReadLegacyUniversalInstallationId(string path)
        {
            if (new FileInfo(path).Length > 256) throw new InvalidDataException("Die alte W1-Installationskennung ist ungültig.");
            string id = File.ReadAllText(path, new UTF8Encoding(false, true)).Trim();
            if (!W6320Activation.IsCanonicalInstallationId(id)) throw new InvalidDataException("Die alte W1-Installationskennung ist ungültig.");
            return id;
        }
    }
}
