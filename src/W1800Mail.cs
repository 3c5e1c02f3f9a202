using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Opens mail drafts; nothing is ever sent from here. The draft is written as a standard .eml
    /// message (marked unsent, so mail programs open it for editing) next to the first attachment,
    /// and handed to the system's mail program through the shell. The file stays either way, so
    /// the user can still open or attach it by hand.
    /// </summary>
    internal static class W1800Mail
    {
        /// <summary>
        /// Returns true when a program for the draft could be started. Missing attachment files
        /// are left out of the draft.
        /// </summary>
        internal static bool OpenDraft(string to, string subject, string body, params string[] attachments)
        {
            string draft;
            try { draft = WriteDraft(to, subject, body, attachments); }
            catch (Exception) { return false; }
            return OpenWithShell(draft);
        }

        private static string WriteDraft(string to, string subject, string body, params string[] attachments)
        {
            string[] files = (attachments ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x)).ToArray();
            string folder = files.Length > 0 ? Path.GetDirectoryName(Path.GetFullPath(files[0])) : Path.Combine(Path.GetTempPath(), "W-E-Mail-Entwuerfe");
            Directory.CreateDirectory(folder);
            string name = "E-Mail-Entwurf-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + FilePart(to);
            string path = Path.Combine(folder, name + ".eml");
            for (int number = 2; File.Exists(path); number++) path = Path.Combine(folder, name + "-" + number + ".eml");

            string boundary = "----=_W_" + Guid.NewGuid().ToString("N");
            StringBuilder mail = new StringBuilder();
            mail.Append("X-Unsent: 1\r\n");
            mail.Append("To: " + (to ?? "").Trim() + "\r\n");
            mail.Append("Subject: " + EncodedWord(subject) + "\r\n");
            mail.Append("Date: " + MailDate(DateTimeOffset.Now) + "\r\n");
            mail.Append("MIME-Version: 1.0\r\n");
            mail.Append("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n");
            mail.Append("--" + boundary + "\r\n");
            mail.Append("Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
            string text = (body ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
            mail.Append(Base64Lines(Encoding.UTF8.GetBytes(text)));
            foreach (string file in files)
            {
                string fileName = EncodedWord(Path.GetFileName(file));
                string type = string.Equals(Path.GetExtension(file), ".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/octet-stream";
                mail.Append("--" + boundary + "\r\n");
                mail.Append("Content-Type: " + type + "; name=\"" + fileName + "\"\r\n");
                mail.Append("Content-Transfer-Encoding: base64\r\n");
                mail.Append("Content-Disposition: attachment; filename=\"" + fileName + "\"\r\n\r\n");
                mail.Append(Base64Lines(File.ReadAllBytes(file)));
            }
            mail.Append("--" + boundary + "--\r\n");
            File.WriteAllText(path, mail.ToString(), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// On Windows the shell hands the file to the program registered for .eml. Elsewhere the
        /// desktop opener (xdg-open) is started; when it ends at once with an error, no mail
        /// program took the draft.
        /// </summary>
        private static bool OpenWithShell(string path)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }))
                {
                    if (process == null || Environment.OSVersion.Platform != PlatformID.Unix) return true;
                    return !process.WaitForExit(3000) || process.ExitCode == 0;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Plain ASCII stays as it is; other text becomes an RFC 2047 UTF-8 encoded word.
        /// </summary>
        private static string EncodedWord(string text)
        {
            string value = (text ?? "").Replace("\r", " ").Replace("\n", " ");
            if (value.All(c => c >= 32 && c < 127 && c != '"')) return value;
            return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=";
        }

        private static string MailDate(DateTimeOffset now)
        {
            TimeSpan offset = now.Offset;
            return now.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + (offset < TimeSpan.Zero ? "-" : "+") + Math.Abs(offset.Hours).ToString("00") + Math.Abs(offset.Minutes).ToString("00");
        }

        private static string Base64Lines(byte[] content)
        {
            string encoded = Convert.ToBase64String(content);
            StringBuilder lines = new StringBuilder();
            for (int index = 0; index < encoded.Length; index += 76) lines.Append(encoded.Substring(index, Math.Min(76, encoded.Length - index))).Append("\r\n");
            return lines.ToString();
        }

        private static string FilePart(string text)
        {
            string value = string.IsNullOrWhiteSpace(text) ? "ohne-Empfaenger" : text.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars()) value = value.Replace(invalid, '-');
            return value.Replace(' ', '-').Replace('@', '_');
        }
    }
}
