/*
 * Runs two workstations of the program side by side, each in its own AppDomain loaded from its own
 * copy of the program folder, and checks pairing, reading, locking and saving across them. The
 * fixture builds the server first, makes its browser key, starts the server, then builds a paired
 * client; the tests drive both through remoting proxies. Two tests also speak to the server's TCP
 * port and its HTTPS browser port straight from the test's own domain. xUnit shares one fixture
 * among all tests in the class, so locks and saved series persist between tests; each test locks
 * its own participant and releases it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Text;
using System.Xml.Serialization;
using Xunit;

namespace SchiesssportManagerW.Tests
{
    /// <summary>
    /// Runs one workstation inside an AppDomain whose program folder is a copy under a temporary
    /// product root, so server and client keep apart their static state and their data, as two
    /// programs on one machine do.
    /// </summary>
    public sealed class NetworkAgent : MarshalByRefObject
    {
        /// <summary>
        /// A null lease keeps the remoting proxy alive as long as the domain, so calls never expire
        /// during a long test.
        /// </summary>
        public override object InitializeLifetimeService() { return null; }

        /// <summary>
        /// Both paths are worked out inside the agent's domain, hence from its own copied program
        /// folder.
        /// </summary>
        private static string CompetitionFile { get { return W1703DataSeparation.WCompetitionFile(W1703EditionConfig.DataSubfolder); } }
        private static string MasterFile { get { return W1703DataSeparation.SharedFile(W1703EditionConfig.DataSubfolder); } }

        public string[] StartServer()
        {
            // The data folder must exist before SavePair writes into it.
            Directory.CreateDirectory(Path.GetDirectoryName(CompetitionFile));
            AppData data = new AppData();
            CompetitionRecord competition = new CompetitionRecord { Name = "Netztest Vereinsmeisterschaft" };
            competition.Participants.Add(new ParticipantResult { FirstName = "Anna", LastName = "Muster", StartNumber = "1" });
            competition.Participants.Add(new ParticipantResult { FirstName = "Bert", LastName = "Beispiel", StartNumber = "2" });
            data.Competitions.Add(competition);
            // Both files are written before Initialize reads them, and Initialize runs before the
            // server is switched on.
            W6100DataSafety.SavePair(data, CompetitionFile, MasterFile);
            W6100MultiUser.Initialize(CompetitionFile, MasterFile);
            string message;
            if (!W6100MultiUser.SetServerEnabled(true, out message)) throw new InvalidOperationException(message);
            // Layout used by the tests: [0] the pairing code as displayed, [1] the competition id,
            // [2] and [3] the two participant ids.
            return new[] { W6100MultiUser.ServerPairingCodeDisplay, competition.Id, competition.Participants[0].Id, competition.Participants[1].Id };
        }

        /// <summary>"" when connected, else the refusal.</summary>
        public string Connect(string code)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CompetitionFile));
            W6100MultiUser.Initialize(CompetitionFile, MasterFile);
            string message;
            // The code is set before the client is switched on; a refused code returns its message
            // at once.
            if (!W6100MultiUser.SetClientPairingCode(code, out message)) return message;
            // Success needs both the switch to succeed and IsClient to hold afterwards.
            return W6100MultiUser.SetClientEnabled(true, out message) && W6100MultiUser.IsClient ? "" : message;
        }

        public string CompetitionName(string competitionId)
        {
            // On the client this returns the competition the server saved, as the first network
            // test shows.
            return W6100MultiUser.LoadAuthoritativeData().Competitions.First(x => x.Id == competitionId).Name;
        }

        public bool Lock(string competitionId, string participantId)
        {
            string message;
            // The refusal text is dropped; callers only need the outcome.
            return W6100MultiUser.TryAcquireParticipantLock(competitionId, participantId, out message);
        }

        public void Unlock(string competitionId, string participantId) { W6100MultiUser.ReleaseParticipantLock(competitionId, participantId); }

        public void SaveSeries(string competitionId, string participantId, decimal[] values)
        {
            AppData data = W6100MultiUser.LoadAuthoritativeData();
            // The whole data is loaded, one participant changed, and all of it saved back.
            data.Competitions.First(x => x.Id == competitionId).Participants.First(x => x.Id == participantId).SeriesValues = values.ToList();
            W6100MultiUser.SaveAuthoritativeData(data);
        }

        public decimal[] Series(string competitionId, string participantId)
        {
            return W6100MultiUser.LoadAuthoritativeData().Competitions.First(x => x.Id == competitionId).Participants.First(x => x.Id == participantId).SeriesValues.ToArray();
        }

        public void Stop()
        {
            // Errors are swallowed so one failed shutdown does not stop the fixture from unloading
            // the domains.
            try { W6100MultiUser.ShutdownCleanly(); } catch { }
        }
    }

    public sealed class NetworkFixture : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can unload every domain and delete every root, including workstations
        /// tests add later.
        /// </summary>
        private readonly List<AppDomain> domains = new List<AppDomain>();
        private readonly List<string> roots = new List<string>();
        internal readonly NetworkAgent Server;
        internal readonly NetworkAgent Client;
        internal readonly string[] ServerInfo;
        internal readonly string ClientConnect;

        public NetworkFixture()
        {
            Server = NewWorkstation(false);
            // roots[0] is the server's root; the key must exist before StartServer starts the
            // browser view.
            MakeBrowserKey(roots[0]);
            ServerInfo = Server.StartServer();
            Client = NewWorkstation(true);
            // The result is stored instead of asserted, so a failed pairing shows in the first
            // test rather than breaking the fixture.
            ClientConnect = Client.Connect(ServerInfo[0]);
        }

        /// <summary>
        /// A temporary product root with a copy of the program folder; a W2 gets the ROLLE marker.
        /// </summary>
        internal NetworkAgent NewWorkstation(bool w2)
        {
            string root = Path.Combine(Path.GetTempPath(), "w-net-" + Guid.NewGuid().ToString("N"));
            string program = Path.Combine(root, "PROGRAMM");
            Directory.CreateDirectory(program);
            // Only files at the top of the folder are copied, no subfolders.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
            if (w2)
            {
                Directory.CreateDirectory(Path.Combine(root, "ROLLE"));
                File.WriteAllText(Path.Combine(root, "ROLLE", "W-ROLLE.ini"), "FORMAT=FENRIDOR-W-ROLLE-1\nROLLE=W2\n");
            }
            roots.Add(root);
            // With the copy as ApplicationBase, assemblies load from it, so each domain has fresh
            // static state.
            AppDomain domain = AppDomain.CreateDomain("W-" + domains.Count, null, new AppDomainSetup { ApplicationBase = program });
            domains.Add(domain);
            // The caller gets a proxy; strings, arrays and decimals cross the domain boundary as
            // copies.
            return (NetworkAgent)domain.CreateInstanceAndUnwrap(typeof(NetworkAgent).Assembly.FullName, typeof(NetworkAgent).FullName);
        }

        /// <summary>
        /// stubs/make-browser-key.sh puts the browser view's key into the product root's DATEN, as
        /// Mono cannot make the certificate itself.
        /// </summary>
        private static void MakeBrowserKey(string root)
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "stubs", "make-browser-key.sh"))) repo = Path.GetDirectoryName(repo);
            // The script path and the root are quoted so paths with spaces stay single arguments.
            using (Process script = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(repo, "stubs", "make-browser-key.sh") + "\" \"" + root + "\"") { UseShellExecute = false }))
            {
                script.WaitForExit();
                // A non-zero exit code aborts the fixture before the server starts.
                if (script.ExitCode != 0) throw new InvalidOperationException("make-browser-key.sh: " + script.ExitCode);
            }
        }

        public void Dispose()
        {
            // The client stops first, while the server is still running.
            Client.Stop();
            Server.Stop();
            foreach (AppDomain domain in domains) { try { AppDomain.Unload(domain); } catch { } }
            foreach (string root in roots) { try { Directory.Delete(root, true); } catch { } }
        }
    }

    public class NetworkTests : IClassFixture<NetworkFixture>
    {
        private readonly NetworkFixture net;
        public NetworkTests(NetworkFixture fixture) { net = fixture; }

        [Fact]
        public void PairingWithTheServersCodeConnectsAndTheClientReadsTheCompetition()
        {
            // An empty string is Connect's success value.
            Assert.Equal("", net.ClientConnect);
            Assert.Equal("Netztest Vereinsmeisterschaft", net.Client.CompetitionName(net.ServerInfo[1]));
        }

        [Fact]
        public void PairingWithAWrongCodeIsRefused()
        {
            // The extra workstation is tracked by the fixture, so its domain and root are removed
            // in Dispose.
            NetworkAgent stranger = net.NewWorkstation(true);
            // The wrong code differs in its first character: a real code starting with "A" gets
            // the all-"B" code, any other the all-"A" one.
            string wrong = net.ServerInfo[0].StartsWith("A", StringComparison.Ordinal) ? "BBBB-BBBB-BBBB-BBBB" : "AAAA-AAAA-AAAA-AAAA";
            // Any non-empty text is a refusal.
            Assert.NotEqual("", stranger.Connect(wrong));
            stranger.Stop();
        }

        [Fact]
        public void AResultSavedByTheClientUnderALockIsInTheServersData()
        {
            // The client locks participant [2], saves under the lock and only then releases it.
            Assert.True(net.Client.Lock(net.ServerInfo[1], net.ServerInfo[2]));
            net.Client.SaveSeries(net.ServerInfo[1], net.ServerInfo[2], new[] { 48m, 49m, 50m, 47m });
            net.Client.Unlock(net.ServerInfo[1], net.ServerInfo[2]);
            // The server reads back exactly the values the client saved.
            Assert.Equal(new[] { 48m, 49m, 50m, 47m }, net.Server.Series(net.ServerInfo[1], net.ServerInfo[2]));
        }

        [Fact]
        public void ASecondLockOnTheSameParticipantIsRefused()
        {
            Assert.True(net.Client.Lock(net.ServerInfo[1], net.ServerInfo[3]));
            // The server is refused while the client holds participant [3]'s lock, and gets it
            // once the client releases it.
            Assert.False(net.Server.Lock(net.ServerInfo[1], net.ServerInfo[3]));
            net.Client.Unlock(net.ServerInfo[1], net.ServerInfo[3]);
            Assert.True(net.Server.Lock(net.ServerInfo[1], net.ServerInfo[3]));
            net.Server.Unlock(net.ServerInfo[1], net.ServerInfo[3]);
        }

        [Fact]
        public void AHelloWithABadSignatureOrAnOldTimestampIsRefused()
        {
            // The key comes from the pairing code through a private method of the test domain's
            // own W6100MultiUser; only the code is passed in.
            byte[] key = (byte[])Private("DeriveProtocolKey", net.ServerInfo[0]);
            W6100WireMessage forged = Hello(key, DateTime.UtcNow);
            // The signature is replaced after signing, so it no longer matches the message.
            forged.Signature = Convert.ToBase64String(new byte[32]);
            W6100WireMessage refused = Exchange(forged);
            Assert.False(refused.Success);
            Assert.Contains("Protokollprüfung", refused.Message);

            // This hello is signed correctly but stamped five minutes back, so its refusal names
            // the timestamp.
            W6100WireMessage old = Hello(key, DateTime.UtcNow.AddMinutes(-5));
            W6100WireMessage late = Exchange(old);
            Assert.False(late.Success);
            Assert.Contains("abgelaufen", late.Message);
        }

        [Fact]
        public void TheBrowserViewAnswersAndLogsInOnlyWithTheServersCode()
        {
            // The start page answers without a login.
            Assert.StartsWith("HTTP/1.1 200", Browser("GET", "/", null, null));
            string wrong = net.ServerInfo[0].StartsWith("A", StringComparison.Ordinal) ? "BBBB-BBBB-BBBB-BBBB" : "AAAA-AAAA-AAAA-AAAA";
            // Doubled braces survive String.Format as literal JSON braces; {0} takes the code.
            string login = "{{\"code\":\"{0}\",\"installationId\":\"" + Guid.NewGuid().ToString("N") + "\",\"name\":\"Testbrowser\"}}";
            Assert.StartsWith("HTTP/1.1 403", Browser("POST", "/api/login", null, String.Format(login, wrong)));
            string reply = Browser("POST", "/api/login", null, String.Format(login, net.ServerInfo[0]));
            Assert.StartsWith("HTTP/1.1 200", reply);
            // The cookie is the Set-Cookie header's value after its 12-character prefix, cut at
            // the first ';' to drop its attributes.
            string cookie = reply.Split(new[] { "\r\n" }, StringSplitOptions.None).First(x => x.StartsWith("Set-Cookie: ", StringComparison.Ordinal)).Substring(12).Split(';')[0];
            // With the cookie the competition is served and lists both participants.
            string competition = Browser("GET", "/api/competition?id=" + net.ServerInfo[1], cookie, null);
            Assert.StartsWith("HTTP/1.1 200", competition);
            Assert.Contains("Anna Muster", competition);
            Assert.Contains("Bert Beispiel", competition);
        }

        private static object Private(string name, params object[] args)
        {
            // Private static methods of W6100MultiUser are invoked in the test's own domain.
            return typeof(W6100MultiUser).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        private static W6100WireMessage Hello(byte[] key, DateTime timestampUtc)
        {
            W6100WireMessage hello = new W6100WireMessage
            {
                Kind = "HELLO", Protocol = W6100MultiUser.ProtocolVersion, ProductVersion = W6100MultiUser.ProductVersion,
                InstallationId = Guid.NewGuid().ToString("N"), LicenseId = "", ComputerName = "Testplatz",
                Nonce = (string)Private("NewNonce"), TimestampUtcTicks = timestampUtc.Ticks, ServerId = (string)Private("ComputeServerId", key)
            };
            // Sign runs after every other field is set and changes the message in place, which is
            // returned signed.
            Private("Sign", hello, key);
            return hello;
        }

        /// <summary>One length-prefixed frame to the server's TCP port on loopback and its reply.</summary>
        private static W6100WireMessage Exchange(W6100WireMessage request)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(W6100WireMessage));
            using (TcpClient client = new TcpClient())
            {
                // The port constant comes from the same assembly as the server's, so both sides
                // use the same number.
                client.Connect(IPAddress.Loopback, W6100MultiUser.TcpPort);
                // A 15-second timeout makes a silent server fail the test instead of hanging it.
                client.ReceiveTimeout = 15000;
                NetworkStream stream = client.GetStream();
                byte[] raw;
                using (MemoryStream buffer = new MemoryStream()) { serializer.Serialize(buffer, request); raw = buffer.ToArray(); }
                // The prefix is the body length as four big-endian bytes, e.g. 300 gives 00 00 01
                // 2C.
                byte[] prefix = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(raw.Length));
                stream.Write(prefix, 0, 4);
                stream.Write(raw, 0, raw.Length);
                byte[] head = ReadExactly(stream, 4);
                // The reply's own 4-byte prefix gives its body length, read in full before
                // deserializing.
                byte[] body = ReadExactly(stream, IPAddress.NetworkToHostOrder(BitConverter.ToInt32(head, 0)));
                using (MemoryStream reply = new MemoryStream(body)) return (W6100WireMessage)serializer.Deserialize(reply);
            }
        }

        /// <summary>
        /// One HTTPS request to W1's browser view on loopback and the raw reply; W1's self-signed
        /// certificate is taken unchecked for this connection only.
        /// </summary>
        private static string Browser(string method, string target, string cookie, string json)
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, W6100MultiUser.BrowserPort);
                client.ReceiveTimeout = 15000;
                // The validation callback accepts any certificate.
                using (SslStream ssl = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
                {
                    // TLS 1.2, no client certificates, no revocation check.
                    ssl.AuthenticateAsClient("127.0.0.1", null, SslProtocols.Tls12, false);
                    string site = "127.0.0.1:" + W6100MultiUser.BrowserPort;
                    byte[] body = Encoding.UTF8.GetBytes(json ?? "");
                    // Host and Origin name the same loopback address and port; cookie and JSON
                    // headers appear only when given.
                    byte[] head = Encoding.ASCII.GetBytes(method + " " + target + " HTTP/1.1\r\nHost: " + site + "\r\nOrigin: https://" + site + "\r\n"
                        + (cookie == null ? "" : "Cookie: " + cookie + "\r\n")
                        + (json == null ? "" : "Content-Type: application/json\r\nContent-Length: " + body.Length + "\r\n") + "\r\n");
                    ssl.Write(head, 0, head.Length);
                    // Without JSON the body is empty and nothing is sent.
                    ssl.Write(body, 0, body.Length);
                    // ReadToEnd returns the headers and body together once the server closes the
                    // connection.
                    using (StreamReader reader = new StreamReader(ssl, Encoding.UTF8)) return reader.ReadToEnd();
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int offset = 0; offset < count;)
            {
                int read = stream.Read(buffer, offset, count - offset);
                // A read of 0 bytes means the peer closed before count bytes arrived.
                if (read <= 0) throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }
    }
}
