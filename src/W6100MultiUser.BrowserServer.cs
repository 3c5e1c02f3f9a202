/*
 * Runs the HTTPS endpoint through which browsers reach the multi-user server. TryStartBrowser
 * collects the machine's host names and private IPv4 addresses, loads or creates a self-signed
 * certificate limited to those names, and starts a background accept loop on BrowserPort. Each
 * accepted connection is handled on the thread pool: one HTTP/1.1 request is read over TLS 1.2,
 * checked for host, origin and method, and dispatched to static files, login or session-bound API
 * calls. Browser sessions live in browserSessions, keyed by a cookie token and paired with a CSRF
 * token, and shared state is read and changed under gate.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace SchiesssportManagerW
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// Same number as DiscoveryPort; the browser listener binds it for TCP only.
        /// </summary>
        internal const int BrowserPort = 52101;
        private const string BrowserProduct = "W";
        /// <summary>
        /// The cookie headers built in DispatchBrowser and BrowserLogin spell this name out
        /// literally, so a rename must change those strings as well.
        /// </summary>
        private const string BrowserCookieName = "W1130Browser";
        /// <summary>
        /// Upper bound in bytes (65536) for Content-Length in ReadBrowserRequest; the header block
        /// has its own 16 KiB cap.
        /// </summary>
        private const int BrowserBodyLimit = 64 * 1024;
        /// <summary>
        /// Thread-static, so each thread-pool thread keeps its own value; HandleBrowserConnection
        /// resets it to "de" at the start of every connection so a language from an earlier request
        /// on the same thread does not carry over.
        /// </summary>
        [ThreadStatic] private static string browserLanguage;
        /// <summary>
        /// Non-null means the browser server is running; StopBrowserServerLocked sets it back to
        /// null.
        /// </summary>
        private static TcpListener browserListener;
        private static X509Certificate2 browserCertificate;
        private const string DemoNetworkAuthorizationId = "W-DEMO-45-TAGE";
        private const string NetworkGrantFormat = "W-NETWORK-GRANT-1";
        private static bool serverAuthorizationRevoked;
        internal const string ProtocolVersion = "W-MEHRPLATZ-5";
        internal const int TcpPort = 52100;
        internal const int DiscoveryPort = 52101;
        private const int MaximumRequestMessageBytes = 2 * 1024 * 1024;
        private const int MaximumResponseMessageBytes = 16 * 1024 * 1024;
        private const int MaximumDataBytes = 8 * 1024 * 1024;
        private const int MaximumResultUpdates = 4;
        private const int MaximumLocksPerSession = 4;
        private const int MaximumTotalLocks = 44;
        private const int MaximumNotificationsPerSession = 100;
        private const int MaximumRequestsPerMinute = 120;
        private const int MaximumConcurrentConnections = 16;
        private const int MaximumConnectionsPerAddress = 6;
        private const int MaximumHelloAttemptsPerMinute = 24;
        private const int MaximumKnownWorkstations = 256;
        private const int InitialReceiveTimeoutMilliseconds = 6000;
        private const int PairingCodeLength = 16;
        private const string PairingAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private static TcpListener tcpListener;
        private static UdpClient discoveryListener;
        private static System.Threading.Timer maintenanceTimer;
        private static Mutex networkStateLifetimeMutex;
        private static bool ownsNetworkStateLifetimeMutex;
        private static bool stopping;
        private static bool shutdownInProgress;
        private static bool settingsIntegrityFailure;
        private static bool legacySettingsMigrationInProgress;
        private static bool serverPairingCreatedThisStart;
        private static bool legacyLedgerMigrationInProgress;
        private static long serverEpoch = 1;
        private static long generation = 1;
        private static long settingsGeneration;
        private static long workstationLedgerGeneration;
        private static long requestSequence;
        private static int maintenanceRunning;
        private static byte[] serverProtocolKey;
        private static byte[] clientProtocolKey;
        private static byte[] clientSessionKey;
        private const string DiscoveryRequest = "W6100-SERVER-SUCHEN";
        private const string ProtocolContext = "SchiesssportManagerW|Mehrplatz|Generation3";
        private static AppData serverData;
        private static bool exclusiveMaintenanceActive;
        private static long exclusiveMaintenanceStartGeneration;
        internal static string BrowserStatus
        {
            get
            {
                lock (gate) return NativeBrowserText(browserStatus);
            }
        }
        internal static bool BrowserRunning
        {
            get { lock (gate) return browserListener != null && IsServer; }
        }
        internal static string BrowserCertificateFile
        {
            get { lock (gate) return browserCertificateFile; }
        }
        internal static string BrowserCertificateFingerprint
        {
            get
            {
                lock (gate)
                {
                    // Empty string until EnsureBrowserCertificateLocked has loaded or created a
                    // certificate.
                    if (browserCertificate == null) return "";
                    // SHA-256 over the DER-encoded certificate, shown as 32 uppercase hex pairs
                    // joined by colons, e.g. "AB:12:...".
                    using (SHA256 sha = SHA256.Create())
                        return BitConverter.ToString(sha.ComputeHash(browserCertificate.RawData)).Replace("-", ":");
                }
            }
        }
        internal static string[] BrowserAddresses
        {
            get
            {
                lock (gate) return browserHosts.Where(x => x != "localhost" && x != "127.0.0.1")
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .Select(x => "https://" + x + ":" + BrowserPort + "/")
                    .ToArray();
            }
        }
        /// <summary>
        /// Starts the browser server only while IsServer holds; an already running server returns
        /// true with its current status, and any startup exception is stored as the status text and
        /// reported with false.
        /// </summary>
        internal static bool TryStartBrowser(out string message)
        {
            lock (gate)
            {
                if (!IsServer) { message = NativeBrowserText("Zuerst W1 als Server starten."); return false; }
                if (browserListener != null) { message = NativeBrowserText(browserStatus); return true; }
                // serverEpoch is captured here so the accept loop and every request stay tied to
                // the epoch that was current at start.
                try { StartBrowserServerLocked(serverEpoch); message = NativeBrowserText(browserStatus); return true; }
                catch (Exception ex)
                {
                    browserStatus = "Browserzugang nicht verfügbar: " + ex.Message;
                    message = NativeBrowserText(browserStatus);
                    return false;
                }
            }
        }
        /// <summary>
        /// Called where the outcome is not needed; the message is discarded.
        /// </summary>
        internal static void EnsureBrowserServer() { string ignored; TryStartBrowser(out ignored); }
        /// <summary>
        /// Exports only the public certificate (X509ContentType.Cert), never the private key; gate
        /// is held during the write so the certificate cannot be replaced mid-export.
        /// </summary>
        internal static bool ExportBrowserCertificate(string path, out string message)
        {
            try
            {
                lock (gate)
                {
                    if (browserCertificate == null) { message = NativeBrowserText("Browser-Zertifikat ist noch nicht verfügbar."); return false; }
                    if (string.IsNullOrWhiteSpace(path)) { message = NativeBrowserText("Zielpfad fehlt."); return false; }
                    File.WriteAllBytes(path, browserCertificate.Export(X509ContentType.Cert));
                    message = NativeBrowserText("Öffentliches Browser-Zertifikat gespeichert.");
                    return true;
                }
            }
            catch (Exception ex) { message = NativeBrowserText("Zertifikat konnte nicht gespeichert werden: " + ex.Message); return false; }
        }
        /// <summary>
        /// Must run under gate. The host list is rebuilt on every start from loopback names, the
        /// lower-cased machine name and the IPv4 addresses of interfaces that are up and pass
        /// IsPrivateOrLocalAddress.
        /// </summary>
        private static void StartBrowserServerLocked(long epoch)
        {
            // Returning early makes repeated starts harmless while a listener exists.
            if (browserListener != null) return;
            browserHosts.Clear();
            browserHosts.Add("localhost");
            browserHosts.Add("127.0.0.1");
            if (!String.IsNullOrWhiteSpace(Environment.MachineName))
                browserHosts.Add(Environment.MachineName.ToLowerInvariant());
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork && IsPrivateOrLocalAddress(address.Address))
                        browserHosts.Add(address.Address.ToString());
            }
            // Must follow host collection, because it drops every host the certificate does not
            // name, and must precede the listener so a certificate failure leaves nothing bound.
            EnsureBrowserCertificateLocked();
            // Binds all IPv4 interfaces with a backlog of 16; the accept loop then filters callers
            // by address.
            TcpListener listener = new TcpListener(IPAddress.Any, BrowserPort);
            listener.Start(16);
            browserListener = listener;
            // Listener and certificate are captured as locals so the loop keeps using the pair it
            // started with even after the fields are cleared or replaced.
            X509Certificate2 certificate = browserCertificate;
            Thread thread = new Thread(() => BrowserAcceptLoop(listener, certificate, epoch));
            thread.IsBackground = true;
            thread.Name = "W1130-HTTPS";
            thread.Start();
            browserStatus = "HTTPS-Browserzugang aktiv · Port " + BrowserPort;
        }
        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw, which ends
        /// BrowserAcceptLoop through its catch; clearing browserSessions forces every browser to
        /// log in again. Errors from Stop are ignored so the fields are reset in any case.
        /// </summary>
        private static void StopBrowserServerLocked()
        {
            try { if (browserListener != null) browserListener.Stop(); } catch { }
            browserListener = null;
            browserSessions.Clear();
            browserStatus = "Browserzugang beendet.";
        }
        /// <summary>
        /// Loads the DPAPI-protected certificate stored beside dataFile, or creates one when no key
        /// file exists, then writes the public .cer and limits browserHosts to the names in its
        /// subjectAltName. Throws when no data folder is known; TryStartBrowser turns that into the
        /// status text.
        /// </summary>
        private static void EnsureBrowserCertificateLocked()
        {
            if (String.IsNullOrWhiteSpace(dataFile)) throw new InvalidOperationException("W-Datenordner fehlt.");
            string directory = Path.GetDirectoryName(dataFile);
            string keyFile = Path.Combine(directory, "w-browser-key.dat");
            browserCertificateFile = Path.Combine(directory, "W-Browser-Zertifikat.cer");
            // Used as optional entropy, so the key file decrypts only for the same Windows user
            // and with this exact scope string.
            byte[] keyScope = Encoding.UTF8.GetBytes("SchiesssportManagerW|Mehrplatz|Generation3|HTTPS-1");
            if (File.Exists(keyFile))
            {
                byte[] blob = File.ReadAllBytes(keyFile);
                // Files above 32 KiB are rejected before decryption is attempted.
                if (blob.Length > 32 * 1024) throw new InvalidDataException("Browser-Zertifikatsdatei ist ungültig.");
                byte[] pfx = ProtectedData.Unprotect(blob, keyScope, DataProtectionScope.CurrentUser);
                try
                {
                    // The empty password matches the one used when the PFX is exported in
                    // CreateBrowserCertificateLocked.
                    browserCertificate = new X509Certificate2(pfx, "", X509KeyStorageFlags.Exportable);
                    // An expired or keyless certificate throws instead of being replaced; the key
                    // file stays in place and the start fails.
                    if (!browserCertificate.HasPrivateKey || browserCertificate.NotAfter.ToUniversalTime() <= DateTime.UtcNow)
                        throw new InvalidDataException("Browser-Zertifikat ist abgelaufen oder unvollständig.");
                }
                finally { Array.Clear(pfx, 0, pfx.Length); }
            }
            // Kept in its own method: a runtime without CertificateRequest (Mono) then fails only
            // here, and a key file made beforehand still loads.
            else CreateBrowserCertificateLocked(keyFile, keyScope);
            // The .cer file is rewritten on every start, so it always matches the loaded
            // certificate.
            File.WriteAllBytes(browserCertificateFile, browserCertificate.Export(X509ContentType.Cert));
            var sanExtension = browserCertificate.Extensions.Cast<X509Extension>().FirstOrDefault(x => x.Oid.Value == "2.5.29.17");
            if (sanExtension == null) throw new InvalidDataException("Browser-Zertifikat besitzt keine Serveradressen.");
            HashSet<string> certifiedHosts = ReadBrowserCertificateNames(sanExtension.RawData);
            // A host the certificate does not name is dropped, e.g. an IP address obtained after
            // the certificate was created no longer appears in BrowserAddresses.
            browserHosts.RemoveWhere(host => !certifiedHosts.Contains(host));
            // Throws when not one current host name or address is covered by the certificate.
            if (browserHosts.Count < 1) throw new InvalidDataException("Browser-Zertifikat passt nicht zum Rechnernamen.");
        }

        /// <summary>
        /// Creates a 2048-bit RSA self-signed certificate that is not a CA, allows digital
        /// signature and key encipherment, carries the TLS server-auth usage (1.3.6.1.5.5.7.3.1)
        /// and lists the current browserHosts in its subjectAltName.
        /// </summary>
        private static void CreateBrowserCertificateLocked(string keyFile, byte[] keyScope)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest(
                    "CN=W-Browser-" + Environment.MachineName, rsa,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                OidCollection serverAuth = new OidCollection();
                serverAuth.Add(new Oid("1.3.6.1.5.5.7.3.1"));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(serverAuth, true));
                SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
                foreach (string host in browserHosts)
                {
                    IPAddress address;
                    // Entries that parse as addresses go in as IP entries, all others as DNS
                    // names; ReadBrowserCertificateNames later reads them back through these two
                    // tags.
                    if (IPAddress.TryParse(host, out address)) san.AddIpAddress(address);
                    else san.AddDnsName(host);
                }
                request.CertificateExtensions.Add(san.Build(false));
                // Valid from one day earlier so a client clock running slightly behind still
                // accepts it, and valid for five years.
                using (X509Certificate2 generated = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5)))
                {
                    byte[] pfx = generated.Export(X509ContentType.Pfx, "");
                    try
                    {
                        byte[] protectedBlob = ProtectedData.Protect(pfx, keyScope, DataProtectionScope.CurrentUser);
                        // Written to a ".new" file first and then moved into place; File.Move
                        // throws if keyFile already exists, which holds here because this path
                        // runs only when no key file was found.
                        string temp = keyFile + ".new";
                        File.WriteAllBytes(temp, protectedBlob);
                        File.Move(temp, keyFile);
                        // Loaded again from the PFX as Exportable so the later Export calls for
                        // the .cer file work.
                        browserCertificate = new X509Certificate2(pfx, "", X509KeyStorageFlags.Exportable);
                    }
                    finally { Array.Clear(pfx, 0, pfx.Length); }
                }
            }
        }

        /// <summary>
        /// Minimal DER reader for the subjectAltName value: an outer SEQUENCE (0x30) of GeneralName
        /// entries, each read as tag, length and value. Tag 0x82 is a dNSName, tag 0x87 an
        /// iPAddress of which only 4-byte IPv4 values are kept, and all other tags are skipped. For
        /// example, bytes 82 09 followed by "localhost" add "localhost".
        /// </summary>
        private static HashSet<string> ReadBrowserCertificateNames(byte[] raw)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int offset = 0;
            // Null, too short or non-SEQUENCE input gives an empty set, which
            // EnsureBrowserCertificateLocked then reports as a host mismatch.
            if (raw == null || raw.Length < 2 || raw[offset++] != 0x30) return names;
            int length = BrowserDerLength(raw, ref offset);
            int end = offset + length;
            if (end > raw.Length) return names;
            while (offset < end)
            {
                int tag = raw[offset++];
                int valueLength = BrowserDerLength(raw, ref offset);
                // An entry that would run past the outer sequence stops the scan and keeps the
                // names collected so far.
                if (valueLength < 0 || offset + valueLength > end) return names;
                if (tag == 0x82) names.Add(Encoding.ASCII.GetString(raw, offset, valueLength));
                if (tag == 0x87 && valueLength == 4) names.Add(new IPAddress(raw.Skip(offset).Take(valueLength).ToArray()).ToString());
                offset += valueLength;
            }
            return names;
        }
        /// <summary>
        /// Decodes a DER length and advances offset. Short form: a first byte below 0x80 is the
        /// length itself. Long form: its low seven bits give the count of following big-endian
        /// bytes, limited to 1 to 3 so the result stays below 2^24; e.g. 81 C8 gives 200 and 82 01
        /// 2C gives 300. Running out of bytes throws.
        /// </summary>
        private static int BrowserDerLength(byte[] raw, ref int offset)
        {
            if (offset >= raw.Length) throw new InvalidDataException("Ungültiges Zertifikat.");
            int first = raw[offset++];
            if (first < 0x80) return first;
            int count = first & 0x7F;
            if (count < 1 || count > 3 || offset + count > raw.Length) throw new InvalidDataException("Ungültiges Zertifikat.");
            int length = 0;
            for (int i = 0; i < count; i++) length = (length << 8) | raw[offset++];
            return length;
        }
        /// <summary>
        /// Accepts clients while IsServerEpochActive accepts the epoch captured at start; an
        /// exception from AcceptTcpClient, as raised after the listener stops, ends the loop.
        /// </summary>
        private static void BrowserAcceptLoop(TcpListener listener, X509Certificate2 certificate, long epoch)
        {
            while (IsServerEpochActive(epoch))
            {
                TcpClient accepted;
                try { accepted = listener.AcceptTcpClient(); }
                catch { break; }
                IPAddress remoteAddress = ((IPEndPoint)accepted.Client.RemoteEndPoint).Address;
                // Callers outside private or local address ranges are closed at once.
                if (!IsPrivateOrLocalAddress(remoteAddress)) { accepted.Close(); continue; }
                string remote = remoteAddress.ToString();
                // Every successful TryEnterConnection must be paired with ExitConnection, which is
                // why each later rejection path calls it.
                if (!TryEnterConnection(remote)) { accepted.Close(); continue; }
                // browserConnections is taken without waiting; when no slot is free the connection
                // is refused instead of queued, and the slot is released in the worker's finally
                // block.
                if (!browserConnections.Wait(0)) { ExitConnection(remote); accepted.Close(); continue; }
                TcpClient client = accepted;
                // When QueueUserWorkItem returns false the work item never runs, so the same
                // cleanup as in the finally block is done here.
                if (!ThreadPool.QueueUserWorkItem(state =>
                {
                    try { HandleBrowserConnection(client, remote, certificate, epoch); }
                    finally { client.Close(); ExitConnection(remote); browserConnections.Release(); }
                })) { client.Close(); ExitConnection(remote); browserConnections.Release(); }
            }
        }
        /// <summary>
        /// Serves exactly one request per connection, then closes it. Reads and writes time out
        /// after 6 seconds, and a separate 15-second timer closes the socket, which makes any
        /// pending read or write fail and ends the handler. TLS 1.2 only, without client
        /// certificates or revocation checks.
        /// </summary>
        private static void HandleBrowserConnection(TcpClient client, string remote, X509Certificate2 certificate, long epoch)
        {
            client.ReceiveTimeout = client.SendTimeout = InitialReceiveTimeoutMilliseconds;
            browserLanguage = "de";
            try
            {
                using (System.Threading.Timer connectionDeadline = new System.Threading.Timer(ignored => { try { client.Close(); } catch { } }, null, 15000, Timeout.Infinite))
                using (SslStream ssl = new SslStream(client.GetStream(), false))
                {
                    ssl.ReadTimeout = ssl.WriteTimeout = InitialReceiveTimeoutMilliseconds;
                    ssl.AuthenticateAsServer(certificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
                    BrowserReply reply;
                    try
                    {
                        BrowserRequest request = ReadBrowserRequest(ssl, remote);
                        string requestedLanguage;
                        // Read again from the parsed headers, so the reply language follows
                        // X-W-Language even if dispatch reset the thread-static value.
                        browserLanguage = request.Headers.TryGetValue("X-W-Language", out requestedLanguage) ? requestedLanguage : "de";
                        reply = IsServerEpochActive(epoch) ? DispatchBrowser(request, epoch) : BrowserJson(503, false, "W1 ist nicht mehr aktiv.");
                    }
                    catch (Exception ex) { reply = BrowserJson(400, false, "Anfrage konnte nicht verarbeitet werden: " + ex.Message); }
                    WriteBrowserReply(ssl, reply);
                }
            }
            catch { }
        }
        /// <summary>
        /// Reads the header one byte at a time up to the first CR LF CR LF so no body byte is
        /// consumed with it. The request line must have exactly three space-separated parts,
        /// HTTP/1.1, and a target of at most 2048 characters that starts with one "/" but not "//".
        /// </summary>
        private static BrowserRequest ReadBrowserRequest(Stream stream, string remote)
        {
            List<byte> raw = new List<byte>();
            while (raw.Count < 16 * 1024)
            {
                int value = stream.ReadByte();
                if (value < 0) throw new EndOfStreamException();
                raw.Add((byte)value);
                int count = raw.Count;
                if (count >= 4 && raw[count - 4] == 13 && raw[count - 3] == 10 && raw[count - 2] == 13 && raw[count - 1] == 10) break;
            }
            // The check uses only the count, so a header of 16384 bytes or more is rejected,
            // including one that ends exactly there.
            if (raw.Count >= 16 * 1024) throw new InvalidDataException("HTTP-Kopf ist zu groß.");
            string[] lines = Encoding.ASCII.GetString(raw.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] first = lines[0].Split(' ');
            if (first.Length != 3 || first[2] != "HTTP/1.1" || first[1].Length > 2048 || !first[1].StartsWith("/", StringComparison.Ordinal) || first[1].StartsWith("//", StringComparison.Ordinal))
                throw new InvalidDataException("Ungültige HTTP-Anfrage.");
            BrowserRequest request = new BrowserRequest { Method = first[0], Target = first[1], Remote = remote, Body = "" };
            foreach (string line in lines.Skip(1))
            {
                if (line.Length == 0) break;
                int colon = line.IndexOf(':');
                // Header names may hold only letters, digits and hyphens; continuation lines
                // starting with whitespace and repeated names are rejected.
                if (colon <= 0 || Char.IsWhiteSpace(line[0])) throw new InvalidDataException("Ungültige HTTP-Kopfzeile.");
                string name = line.Substring(0, colon);
                if (name.Any(c => !Char.IsLetterOrDigit(c) && c != '-')) throw new InvalidDataException("Ungültige HTTP-Kopfzeile.");
                if (request.Headers.ContainsKey(name)) throw new InvalidDataException("Doppelte HTTP-Kopfzeile.");
                request.Headers.Add(name, line.Substring(colon + 1).Trim());
            }
            string requestedLanguage;
            browserLanguage = request.Headers.TryGetValue("X-W-Language", out requestedLanguage) ? requestedLanguage : "de";
            // Chunked or other transfer codings are refused, so the body length comes from
            // Content-Length only.
            if (request.Headers.ContainsKey("Transfer-Encoding")) throw new InvalidDataException("Übertragungscodierung wird nicht unterstützt.");
            int length = 0;
            string contentLength;
            if (request.Headers.TryGetValue("Content-Length", out contentLength))
                if (!Int32.TryParse(contentLength, NumberStyles.None, CultureInfo.InvariantCulture, out length) || length < 0 || length > BrowserBodyLimit)
                    throw new InvalidDataException("Anfrageinhalt ist zu groß oder ungültig.");
            // POST must declare Content-Length (zero is accepted), and any other method must not
            // send a body.
            if (request.Method == "POST" && !request.Headers.ContainsKey("Content-Length")) throw new InvalidDataException("Inhaltslänge fehlt.");
            if (request.Method != "POST" && length != 0) throw new InvalidDataException("Unerwarteter Anfrageinhalt.");
            // The strict decoder throws on invalid UTF-8, which ends in the 400 reply in
            // HandleBrowserConnection.
            if (length > 0) request.Body = new UTF8Encoding(false, true).GetString(ReadExactly(stream, length));
            return request;
        }
        private static BrowserReply DispatchBrowser(BrowserRequest request, long epoch)
        {
            string host;
            if (!request.Headers.TryGetValue("Host", out host) || !IsBrowserHostAllowed(host)) return BrowserJson(403, false, "Serveradresse ist nicht erlaubt.");
            string origin;
            if (request.Headers.TryGetValue("Origin", out origin) && origin == null || (origin != null && !String.Equals(origin, "https://" + host, StringComparison.OrdinalIgnoreCase))) return BrowserJson(403, false, "Fremder Ursprung wurde abgelehnt.");
            string site;
            if (request.Headers.TryGetValue("Sec-Fetch-Site", out site) && site == "cross-site") return BrowserJson(403, false, "Fremder Ursprung wurde abgelehnt.");
            if (request.Method != "GET" && request.Method != "POST") return BrowserJson(405, false, "Methode ist nicht erlaubt.");
            // The query string is cut off for routing; BrowserQuery reads parameters from the full
            // Target.
            string path = request.Target.Split('?')[0];
            if (request.Method == "GET" && (path == "/" || path == "/app.js" || path == "/app.css")) return BrowserStatic(path);
            if (!path.StartsWith("/api/", StringComparison.Ordinal)) return BrowserJson(404, false, "Seite nicht gefunden.");
            // Answered without a session, so a page can check the server before logging in.
            if (request.Method == "GET" && path == "/api/info") return BrowserJson(new { connected = true, product = BrowserProduct, version = "2.0.0.0", filterValidity = true }, 200);
            if (request.Method == "POST")
            {
                // For POST the Origin header is required, not only checked when present.
                if (!request.Headers.TryGetValue("Origin", out origin) || !String.Equals(origin, "https://" + host, StringComparison.OrdinalIgnoreCase))
                    return BrowserJson(403, false, "Ursprungsprüfung fehlgeschlagen.");
                string contentType;
                // Only the media type before ";" is compared, so "application/json; charset=utf-8"
                // is accepted.
                if (!request.Headers.TryGetValue("Content-Type", out contentType) || !contentType.Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase))
                    return BrowserJson(415, false, "JSON-Anfrage erforderlich.");
            }
            // Login is routed before the session lookup because the caller has no session yet.
            if (request.Method == "POST" && path == "/api/login") return BrowserLogin(request, epoch);
            W6320ProLicense.Refresh();
            lock (gate)
            {
                // Expired sessions are removed before the lookup, so an expired cookie gets the
                // 401 reply.
                RemoveExpiredSessionsAndLocks(true);
                PruneBrowserSessionsLocked();
                BrowserSession session; W6100SessionInfo info;
                if (!TryGetBrowserSessionLocked(request, out session, out info))
                    return BrowserJson(401, false, "Bitte erneut am W1 anmelden. Ungespeicherte Eingaben bleiben im Browser erhalten.");
                if (request.Method == "POST")
                {
                    string csrf;
                    // The CSRF header is compared with ConstantEquals against the token handed out
                    // at login.
                    if (!request.Headers.TryGetValue("X-W-CSRF", out csrf) || !ConstantEquals(csrf, session.Csrf))
                        return BrowserJson(403, false, "Sicherheitskennung fehlt. Bitte Seite neu laden.");
                }
                // Each session-bound call first sends HEARTBEAT; if it fails, the 403 reply
                // carries its message and the requested action does not run.
                W6100WireMessage heartbeat = BrowserWireRequestLocked(info, "HEARTBEAT", "", "", epoch);
                if (!heartbeat.Success) return BrowserJson(403, false, heartbeat.Message);
                if (request.Method == "GET" && path == "/api/state") return BrowserStateLocked(session);
                if (request.Method == "GET" && path == "/api/competition")
                {
                    CompetitionRecord competition = BrowserCompetitionLocked(BrowserQuery(request.Target, "id"));
                    return competition == null ? BrowserJson(404, false, "Wettkampf wurde nicht gefunden.") : BrowserCompetitionReplyLocked(competition);
                }
                if (request.Method != "POST") return BrowserJson(405, false, "Diese Aktion benötigt POST.");
                // Every POST body is parsed as a dictionary first; /api/save parses the same body
                // again as a W6100ResultUpdate.
                Dictionary<string, object> body = BrowserSerializer().Deserialize<Dictionary<string, object>>(request.Body);
                if (body == null) return BrowserJson(400, false, "Anfrageinhalt fehlt.");
                if (path == "/api/heartbeat") return BrowserJson(new { success = true, generation, message = BrowserText(heartbeat.Message) }, 200);
                if (path == "/api/logout")
                {
                    W6100WireMessage logout = BrowserWireRequestLocked(info, "LOGOUT", "", "", epoch);
                    PruneBrowserSessionsLocked();
                    BrowserReply reply = BrowserJson(logout.Success ? 200 : 409, logout.Success, logout.Message);
                    // The cookie is cleared with Max-Age=0 whatever the LOGOUT result is.
                    reply.Cookie = "W1130Browser=; Path=/; Max-Age=0; Secure; HttpOnly; SameSite=Strict";
                    return reply;
                }
                if (path == "/api/lock" || path == "/api/unlock")
                {
                    string competitionId = BrowserString(body, "competitionId");
                    string participantId = BrowserString(body, "participantId");
                    // The lock key is built from competitionId and participantId by
                    // ParticipantLockKey; the participant is then read back so the browser gets
                    // its current state, or null when it is not found.
                    W6100WireMessage response = BrowserWireRequestLocked(info, path == "/api/lock" ? "LOCK" : "UNLOCK", ParticipantLockKey(competitionId, participantId), "", epoch);
                    CompetitionRecord current = BrowserCompetitionLocked(competitionId);
                    ParticipantResult participant = current == null ? null : (current.Participants ?? new List<ParticipantResult>()).FirstOrDefault(x => x != null && x.Id == participantId);
                    return BrowserJson(new { success = response.Success, message = BrowserText(response.Message), recordRevision = response.RecordRevision, participant = participant == null ? null : BrowserParticipant(participant) }, response.Success ? 200 : 409);
                }
                if (path == "/api/save")
                {
                    // A single update is wrapped in a batch and sent as SAVE_RESULTS; exceptions
                    // while serializing or sending become a 409 reply.
                    W6100ResultUpdate update = BrowserSerializer().Deserialize<W6100ResultUpdate>(request.Body);
                    if (update == null) return BrowserJson(400, false, "Ergebnisdatensatz fehlt.");
                    W6100ResultUpdateBatch batch = new W6100ResultUpdateBatch();
                    batch.Updates.Add(update);
                    W6100WireMessage response;
                    try
                    {
                        response = BrowserWireRequestLocked(info, "SAVE_RESULTS", "", SerializeResultBatch(batch), epoch);
                    }
                    catch (Exception ex) { return BrowserJson(409, false, ex.Message); }
                    if (!response.Success) return BrowserJson(409, false, response.Message);
                    // The competition is read again after the save, so the reply carries its
                    // updated state together with the current generation.
                    CompetitionRecord saved = BrowserCompetitionLocked(update.CompetitionId);
                    return BrowserJson(new { success = true, message = BrowserText(response.Message), generation, competition = saved == null ? null : BrowserCompetition(saved) }, 200);
                }
                return BrowserJson(404, false, "Aktion nicht gefunden.");
            }
        }
        /// <summary>
        /// Browser login: rate-limited per remote address, then checked against the server's
        /// pairing code. A valid request becomes a HELLO message signed with the server protocol
        /// key and passed to ProcessRequest; on success a random session token and CSRF token are
        /// stored in browserSessions.
        /// </summary>
        private static BrowserReply BrowserLogin(BrowserRequest request, long epoch)
        {
            if (!AllowHelloAttempt(request.Remote)) return BrowserJson(429, false, "Zu viele Anmeldeversuche. Bitte eine Minute warten.");
            Dictionary<string, object> body = BrowserSerializer().Deserialize<Dictionary<string, object>>(request.Body);
            if (body == null) return BrowserJson(400, false, "Anmeldedaten fehlen.");
            string code = NormalizePairingCode(BrowserString(body, "code"));
            string browserInstallation = BrowserString(body, "installationId");
            string name = BrowserString(body, "name");
            // The code must have PairingCodeLength characters after NormalizePairingCode,
            // installationId exactly 32 hex digits of either case, and the name 1 to 50
            // characters.
            if (code.Length != PairingCodeLength || browserInstallation.Length != 32 || browserInstallation.Any(c => !Uri.IsHexDigit(c)) || name.Length < 1 || name.Length > 50)
                return BrowserJson(400, false, "Arbeitsplatzname, Browserkennung oder Arbeitsplatz-Code ist ungültig.");
            W6320ProLicense.Refresh();
            lock (gate)
            {
                if (!IsServerEpochActiveLocked(epoch)) return BrowserJson(503, false, "W1 ist nicht mehr aktiv.");
                // ConstantEquals compares the code, and the check comes before any session lookup,
                // so a wrong code gets 403 even for a browser already logged in.
                if (!ConstantEquals(code, serverPairingCode)) return BrowserJson(403, false, "Arbeitsplatz-Code stimmt nicht.");
                RemoveExpiredSessionsAndLocks(true);
                PruneBrowserSessionsLocked();
                BrowserSession existing; W6100SessionInfo existingInfo;
                // A browser that already has a valid session gets its existing CSRF token back,
                // and no second HELLO is sent.
                if (TryGetBrowserSessionLocked(request, out existing, out existingInfo))
                    return BrowserJson(new { success = true, message = BrowserText("Bereits am W1 angemeldet."), csrf = existing.Csrf }, 200);
                // The installation id is lower-cased with a "browser-" prefix, so the same browser
                // id always maps to the same workstation id; e.g. "...ABCDEF" becomes
                // "browser-...abcdef".
                W6100WireMessage hello = new W6100WireMessage
                {
                    Kind = "HELLO", Protocol = ProtocolVersion, ProductVersion = ProductVersion,
                    InstallationId = "browser-" + browserInstallation.ToLowerInvariant(), LicenseId = "",
                    ComputerName = "Browser-" + CleanComputerName(name), Nonce = NewNonce(),
                    TimestampUtcTicks = DateTime.UtcNow.Ticks, ServerId = ComputeServerId(GetServerProtocolKey())
                };
                Sign(hello, GetServerProtocolKey());
                byte[] ignored;
                // Goes through ProcessRequest with the login's epoch; the response's data bytes
                // are not needed and are discarded.
                W6100WireMessage response = ProcessRequest(hello, out ignored, epoch);
                if (!response.Success) return BrowserJson(409, false, response.Message);
                string token = BrowserToken();
                string csrf = BrowserToken();
                // The cookie token maps to the server SessionId; later requests find the session
                // through TryGetBrowserSessionLocked.
                browserSessions.Add(token, new BrowserSession { SessionId = response.SessionId, Csrf = csrf });
                BrowserReply reply = BrowserJson(new { success = true, message = BrowserText("Am W1 angemeldet."), csrf }, 200);
                // A session cookie without Max-Age, marked Secure, HttpOnly and SameSite=Strict;
                // the CSRF token goes in the JSON body because scripts cannot read this cookie.
                reply.Cookie = "W1130Browser=" + token + "; Path=/; Secure; HttpOnly; SameSite=Strict";
                return reply;
            }
        }
    }
}
