/*
 * Serves the built-in browser interface and manages the workstation's network role and licensing
 * state. Browser helpers find a session from a cookie, build JSON snapshots of competitions and
 * rankings, serve interface files from embedded resources or a BROWSER folder, and write raw
 * HTTP/1.1 responses with strict headers. The role logic picks Local, Server or Client, builds and
 * checks the five-line network grant the server sends to a client, and drops client state when the
 * connection or license is lost. Shared fields such as sessions, browserSessions, activeRole and
 * clientLease are guarded by gate, and methods ending in Locked read them without taking it.
 * Initialize runs once before StartConfiguredRole, and maintenance runs as TryBegin, then Complete
 * or Cancel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Security.Permissions;

namespace SchiesssportManagerW
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// Builds a request for the browser's linked workstation session and sends it through the
        /// same ProcessRequest path as network messages. It gets a fresh nonce, the current UTC
        /// ticks and the sequence after session.LastSequence. The payload is protected first and
        /// signed afterwards, both with the session's message key. The output bytes from
        /// ProcessRequest are discarded and only the response message is returned.
        /// </summary>
        private static W6100WireMessage BrowserWireRequestLocked(W6100SessionInfo session, string kind, string key, string payload, long epoch)
        { W6100WireMessage m = new W6100WireMessage { Kind = kind, Protocol = ProtocolVersion, ProductVersion = ProductVersion, InstallationId = session.InstallationId, LicenseId = session.LicenseId, ComputerName = session.ComputerName, SessionId = session.SessionId, LockKey = key, Payload = payload, Nonce = NewNonce(), TimestampUtcTicks = DateTime.UtcNow.Ticks, Sequence = session.LastSequence + 1, ServerId = ComputeServerId(GetServerProtocolKey()) }; ProtectPayload(m, session.MessageKey); Sign(m, session.MessageKey); byte[] o; return ProcessRequest(m, out o, epoch); }
        /// <summary>
        /// Removes browser sessions whose workstation session is gone from sessions. The keys are
        /// copied into a list first because a dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static void PruneBrowserSessionsLocked(){ foreach(string k in browserSessions.Where(x=>!sessions.ContainsKey(x.Value.SessionId)).Select(x=>x.Key).ToList()) browserSessions.Remove(k); }
        /// <summary>
        /// Exactly one cookie part must start with the W1130Browser= prefix; no match or a
        /// duplicate fails. Substring(13) removes that 13-character prefix. The token must be 64
        /// characters long, the hex form of BrowserToken's 32 bytes. Both the browser session and
        /// its workstation session must still exist.
        /// </summary>
        private static bool TryGetBrowserSessionLocked(BrowserRequest request,out BrowserSession browser,out W6100SessionInfo session){browser=null;session=null;string cookie;if(!request.Headers.TryGetValue("Cookie",out cookie))return false;var parts=cookie.Split(';').Select(x=>x.Trim()).Where(x=>x.StartsWith("W1130Browser=",StringComparison.Ordinal)).ToList();if(parts.Count!=1)return false;string token=parts[0].Substring(13);return token.Length==64&&browserSessions.TryGetValue(token,out browser)&&sessions.TryGetValue(browser.SessionId,out session);}
        private static BrowserReply BrowserStateLocked(BrowserSession browser)
        {
            // Loads server data before serverData is read below.
            EnsureServerDataLoaded();
            // The reply includes the CSRF token the page needs for later requests. A null
            // competition list counts as empty, null entries are skipped, and dates use the
            // invariant yyyy-MM-dd form.
            return BrowserJson(new {
                authenticated=true,csrf=browser.Csrf,product="W",version="2.0.0.0",
                license=BrowserText(W6320Activation.IsFullVersion?"Vollversion aktiv":"45-Tage-Demo"),clients=sessions.Count,
                maximumClients=LicensedMaximumClients,generation=generation,
                competitions=(serverData.Competitions??new List<CompetitionRecord>()).Where(x=>x!=null).Select(x=>new {
                    id=x.Id,name=x.Name,date=x.Date.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),
                    discipline=x.DisciplineName,status=x.Status,revision=x.Revision}).ToArray()
            });
        }
        private static CompetitionRecord BrowserCompetitionLocked(string id)
        {
            EnsureServerDataLoaded();
            // Matches the id by ordinal comparison and returns null when no competition has it.
            return (serverData.Competitions??new List<CompetitionRecord>()).FirstOrDefault(x=>x!=null&&string.Equals(x.Id,id,StringComparison.Ordinal));
        }
        private static BrowserReply BrowserCompetitionReplyLocked(CompetitionRecord competition)
        {
            // Sends the full competition, its ranking from W1130Ranking.Build and the current
            // generation, which can be compared with the generation in later state replies.
            return BrowserJson(new {
                ok=true,competition=BrowserCompetition(competition),
                ranking=W1130Ranking.Build(competition,serverData),generation=generation
            });
        }
        private static object BrowserCompetition(CompetitionRecord value)
        {
            // Flattens the record into an anonymous object that the serializer writes as JSON
            // properties with these names. Null participants are skipped.
            return new { id=value.Id,name=value.Name,date=value.Date.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),discipline=value.DisciplineName,status=value.Status,seriesCount=value.SeriesCount,shotsPerSeries=value.ShotsPerSeries,maximumPerShot=value.MaxPerShot,officialMaximumResultSnapshot=value.OfficialMaximumResultSnapshot,participants=(value.Participants??new List<ParticipantResult>()).Where(x=>x!=null).Select(BrowserParticipant).ToArray() };
        }
        private static object BrowserParticipant(ParticipantResult value)
        {
            // Series values go out as stored. Both the raw total and the correction fields are
            // sent, so the browser gets both values.
            return new { id=value.Id,startNumber=value.StartNumber,name=value.FullName,club=value.Club,valueClass=value.ValueClass,execution=value.Execution,sight=value.Sight,team=value.Team,values=value.SeriesValues,total=value.Total,hasCorrection=value.HasTotalCorrection,correctedTotal=value.CorrectedTotal,correctionReason=value.TotalCorrectionReason,tieMm=value.TieDistanceMm,tieEntered=value.TieDistanceEntered,priority=value.ManualPriority,note=value.Note,revision=value.Revision };
        }
        private static BrowserReply BrowserStatic(string path)
        {
            // "/" maps to index.html; any other path only loses its leading slash.
            string name=path=="/"?"index.html":path.Substring(1);
            byte[] bytes;
            // Embedded resources named W1130.Browser.<name> come first. The BROWSER folder under
            // the base directory is the fallback, and a 503 is returned when neither exists.
            using(Stream s=typeof(W6100MultiUser).Assembly.GetManifestResourceStream("W1130.Browser."+name))
            { if(s!=null){ using(MemoryStream research=new MemoryStream()){ s.CopyTo(research); bytes=research.ToArray(); } }
              else { string physical=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"BROWSER",name); if(!File.Exists(physical))return BrowserJson(503,false,"Browseroberfläche fehlt im Programmpaket."); bytes=File.ReadAllBytes(physical); } }
            // Files larger than the request size limit are refused with a 503 instead of being
            // sent.
            if(bytes.Length>MaximumRequestMessageBytes)return BrowserJson(503,false,"Browseroberfläche ist ungültig.");
            // Content type: "/" is HTML, paths ending in .js are JavaScript, and any other path is
            // sent as CSS.
            return new BrowserReply{ContentType=path=="/"?"text/html; charset=utf-8":(path.EndsWith(".js",StringComparison.Ordinal)?"application/javascript; charset=utf-8":"text/css; charset=utf-8"),Body=bytes};
        }
        private static bool IsBrowserHostAllowed(string host)
        {
            // The Host header must end with ":" plus BrowserPort, and the name before it must be
            // in browserHosts. For example, with port 8080 "localhost:8080" checks "localhost",
            // while a Host with no port is refused. Values over 260 characters are refused.
            if(host==null||host.Length>260)return false; string port=":"+BrowserPort.ToString(); if(!host.EndsWith(port,StringComparison.Ordinal))return false;
            lock(gate)return browserHosts.Contains(host.Substring(0,host.Length-port.Length));
        }
        private static string BrowserQuery(string target,string name)
        {
            // Returns the first parameter whose raw name matches, with its value percent-decoded.
            // Without a '?' or a match it returns "". For example, "/x?id=a%20b&y=1" with name
            // "id" gives "a b". Parts with no name before '=' are skipped, and '+' is not turned
            // into a space.
            int q=target.IndexOf('?'); if(q<0)return ""; foreach(string part in target.Substring(q+1).Split('&')){ int e=part.IndexOf('='); if(e>0&&part.Substring(0,e)==name)return Uri.UnescapeDataString(part.Substring(e+1));}return "";
        }
        /// <summary>
        /// A missing key or a value that is not a string both give "".
        /// </summary>
        private static string BrowserString(Dictionary<string,object> body,string key){ object v; return body.TryGetValue(key,out v)&&v is string?(string)v:""; }
        /// <summary>
        /// 32 random bytes become 64 lowercase hex characters, the length
        /// TryGetBrowserSessionLocked requires.
        /// </summary>
        private static string BrowserToken(){ return BitConverter.ToString(RandomBytes(32)).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// A new serializer is made for each call, with the data size limit and a nesting depth of
        /// 32.
        /// </summary>
        private static JavaScriptSerializer BrowserSerializer(){ return new JavaScriptSerializer{MaxJsonLength=MaximumDataBytes,RecursionLimit=32}; }
        private static BrowserReply BrowserJson(object value,int status=200)
        {
            byte[] bytes=Encoding.UTF8.GetBytes(BrowserSerializer().Serialize(value));
            // Replies over the response size limit throw instead of being cut short.
            if(bytes.Length>MaximumResponseMessageBytes)throw new InvalidDataException("Browserantwort ist zu groß.");
            return new BrowserReply{Status=status,Body=bytes};
        }
        private static string BrowserText(string text)
        {
            // Uses "de" when no browser language is set. NativeBrowserText below uses the
            // application's current language instead.
            return W1130BrowserText.ForLanguage(text,browserLanguage??"de","W");
        }
        private static string NativeBrowserText(string text)
        {
            return W1130BrowserText.ForLanguage(text,W500Localization.CurrentLanguage,"W");
        }
        /// <summary>
        /// Error replies always have the {ok, message} shape, with the message translated into the
        /// browser language.
        /// </summary>
        private static BrowserReply BrowserJson(int status,bool ok,string message){ return BrowserJson(new{ok=ok,message=BrowserText(message)},status); }
        private static void WriteBrowserReply(Stream stream,BrowserReply reply)
        {
            // Only 200, 401, 403, 404, 409 and 429 get their usual reason phrase; any other status
            // is sent as "Request Rejected".
            string status=reply.Status==200?"OK":reply.Status==401?"Unauthorized":reply.Status==403?"Forbidden":reply.Status==404?"Not Found":reply.Status==409?"Conflict":reply.Status==429?"Too Many Requests":"Request Rejected";
            StringBuilder h=new StringBuilder("HTTP/1.1 "+reply.Status+" "+status+"\r\n");
            // Content-Length is the body's byte count. Connection: close ends the connection after
            // this one response.
            h.Append("Content-Type: "+reply.ContentType+"\r\nContent-Length: "+reply.Body.Length+"\r\nConnection: close\r\n");
            h.Append("Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nReferrer-Policy: no-referrer\r\n");
            h.Append("Content-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data:; connect-src 'self'; object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'self'\r\n");
            if(reply.Cookie!=null)h.Append("Set-Cookie: "+reply.Cookie+"\r\n");
            h.Append("\r\n");
            // Headers are encoded as ASCII, so the cookie text must be ASCII too. The stream is
            // flushed after the body.
            byte[] head=Encoding.ASCII.GetBytes(h.ToString());
            stream.Write(head,0,head.Length); stream.Write(reply.Body,0,reply.Body.Length); stream.Flush();
        }


        /// <summary>
        /// Writes are healthy only while the active role is Client and the lease still allows
        /// writes.
        /// </summary>
        internal static bool ClientConnectionHealthy { get { lock(gate) return activeRole==W6100NetworkRole.Client && clientLease.WritesAllowed; } }
        internal static bool ClientWritesAllowed
        {
            // Editions that do not need the client role can always write.
            get { return !W1703EditionConfig.RequiresClientRole || ClientConnectionHealthy; }
        }
        internal static TimeSpan ClientLicenseGraceRemaining { get { lock(gate) return clientLease.GraceRemaining; } }
        internal static bool ClientLicenseRevoked { get { lock(gate) return clientLease.Revoked; } }
        internal static bool ServerAuthorizationActive
        {
            get
            {
                // Requires the Server role and a still-valid authorization for the active server
                // license id.
                lock(gate)return activeRole==W6100NetworkRole.Server&&IsActiveServerAuthorizationValidLocked(activeServerLicenseId);
            }
        }
        internal static bool RequireClientConnectionAtStartup(out string message)
        {
            // Checks run in this order: editions that do not need the client role pass, then an
            // already healthy connection passes. Without a pairing code the check fails at once.
            // Otherwise one enable attempt is made and the connection must be healthy afterwards.
            // On failure, the enable attempt's detail is added after the startup message.
            message="";
            if(!W1703EditionConfig.RequiresClientRole)return true;
            if(ClientConnectionHealthy)return true;
            if(!HasClientPairingCode){message="W2 benötigt den Arbeitsplatz-Code von W1 und eine erreichbare W1. W2 kann nicht allein starten.";return false;}
            if(SetClientEnabled(true,out message)&&ClientConnectionHealthy)return true;
            message="W2 kann nicht allein starten. Bitte W1 starten und die Netzwerkverbindung prüfen.\r\n\r\n"+message;
            return false;
        }
        private static void ApplyInstalledNetworkRole()
        {
            // Does nothing while the settings failed their integrity check.
            if(settingsIntegrityFailure)return;
            string authorizationId;DateTime demoExpiresUtc;string error;
            bool basicWithW1=!W1703EditionConfig.RequiresClientRole&&TryGetW1NetworkAuthorization(out authorizationId,out demoExpiresUtc,out error);
            // A client edition always becomes Client. Otherwise a valid server authorization makes
            // the role Server, and anything else makes it Local.
            W6100NetworkRole desired=W1703EditionConfig.RequiresClientRole?W6100NetworkRole.Client:(basicWithW1?W6100NetworkRole.Server:W6100NetworkRole.Local);
            // Settings are saved only when the role changes.
            if(configuredRole!=desired){
                configuredRole=desired;
                SaveSettings();
            }
            // Server and Client start as Unavailable until they are switched on later; only Local
            // is active at once.
            activeRole=(desired==W6100NetworkRole.Local)?W6100NetworkRole.Local:W6100NetworkRole.Unavailable;
            if(desired==W6100NetworkRole.Client)
            {
                // Clears any inherited license, so the client has none until a server grant is
                // verified.
                W6320Activation.ClearInheritedAuthorization();
                statusMessage="W2 wartet auf die verifizierte Freigabe von W1 – Eingaben gesperrt.";
            }
        }
        internal static void NotifyLicenseDeactivated()
        {
            // Sets the flag that makes IsActiveServerAuthorizationValidLocked fail and drops all
            // record locks.
            lock(gate){serverAuthorizationRevoked=true;recordLocks.Clear();statusMessage="W1-Lizenz deaktiviert – W2-Freigaben gesperrt.";}
        }
        private static W6100WireMessage LicenseDeactivatedResponse()
        {
            W6100WireMessage message=NewResponse(false,"W1 hat die Lizenz deaktiviert. Die W2-Vollfreigabe ist sofort beendet; die 60-Minuten-Frist gilt hier nicht.");
            // Marks the reply with Kind LICENSE_DEACTIVATED so the client can tell it apart from
            // an ordinary rejection.
            message.Kind="LICENSE_DEACTIVATED";return message;
        }
        private static void ApplyVerifiedServerDeactivation(string message)
        {
            lock(gate)
            {
                // Revokes the lease and clears the session id, session key and held lock
                // revisions, so nothing from the old session can be used again.
                clientLease.Revoke();activeRole=W6100NetworkRole.Unavailable;sessionId="";clientSessionKey=null;clientHeldLockRevisions.Clear();
                clientNetworkAuthorizationId="";
                statusMessage=message;
            }
            // The inherited license is cleared after gate is released.
            W6320Activation.ClearInheritedAuthorization();
        }

        private static void MarkClientTransportLost()
        {
            lock(gate)
            {
                // Only client editions track the transport state.
                if(!W1703EditionConfig.RequiresClientRole)return;
                clientLease.MarkDisconnected();
                activeRole=W6100NetworkRole.Unavailable;sessionId="";clientSessionKey=null;clientHeldLockRevisions.Clear();
                // A revoked lease gets the deactivation message; otherwise the message says
                // reconnection is running.
                statusMessage=clientLease.Revoked
                    ?"W1-Lizenz deaktiviert – W2-Freigabe gesperrt."
                    :"VERBINDUNG ZU W1 VERLOREN – Eingaben pausiert; automatische Wiederverbindung läuft.";
            }
            ExpireClientAuthorizationIfNecessary();
        }
        private static void ExpireClientAuthorizationIfNecessary()
        {
            if(!W1703EditionConfig.RequiresClientRole)return;
            // The authorization id is cleared only when the lease has no authorization left and
            // the role is not currently Client.
            bool expired; lock(gate){expired=!clientLease.AuthorizationAvailable;if(expired&&activeRole!=W6100NetworkRole.Client){clientNetworkAuthorizationId="";if(clientLease.Revoked)statusMessage="W1-Lizenz deaktiviert – W2-Freigabe gesperrt.";}}
            if(expired)W6320Activation.ClearInheritedAuthorization();
        }

        private static bool TryGetW1NetworkAuthorization(out string authorizationId,out DateTime demoExpiresUtc,out string error)
        {
            authorizationId="";demoExpiresUtc=DateTime.MinValue;error="";
            // Checks run in order: the edition may act as server, the license is not deactivated,
            // and there is no integrity failure. Then either the full version or the demo path
            // applies.
            if(!W1703EditionConfig.RequiresServerRole){error="W2 kann keine W1-Serverrolle übernehmen.";return false;}
            if(W1101LicenseMove.IsDeactivated){error="Die W1-Lizenz wurde deaktiviert. W2-Freigaben bleiben gesperrt.";return false;}
            if(W6320ProLicense.HasIntegrityFailure){error=W6320ProLicense.IntegrityFailureMessage;return false;}
            if(W6320Activation.IsFullVersion)
            {
                authorizationId=W6320Activation.EffectiveLicenseId;
                // The full version needs both a license id and the signed license text that is
                // sent to clients.
                if(!string.IsNullOrWhiteSpace(authorizationId)&&!string.IsNullOrWhiteSpace(W6320Activation.SignedSourceTextForNetwork))return true;
                error="Die signierte W1-Freischaltung ist unvollständig.";return false;
            }
            if(!W1703EditionConfig.BaseTimeLimited||string.IsNullOrWhiteSpace(dataFile))
            {
                error="W1 besitzt keine gültige Netzwerkfreigabe.";return false;
            }
            // The demo is read from lizenz-w1703.dat in the data file's folder, so Initialize must
            // have set dataFile.
            var demo=W1703LicenseManager.Evaluate(Path.Combine(Path.GetDirectoryName(dataFile),"lizenz-w1703.dat"));
            if(demo.IsExpired){error="Die 45-Tage-Demo von W1 ist abgelaufen.";return false;}
            // The demo uses the fixed DemoNetworkAuthorizationId and passes on its expiry time.
            authorizationId=DemoNetworkAuthorizationId;demoExpiresUtc=demo.ExpiresUtc;
            return true;
        }
        private static bool IsActiveServerAuthorizationValidLocked(string authorizationId)
        {
            // Fails when authorization was revoked, the license is deactivated, there is an
            // integrity failure, the id is blank, or the id differs from activeServerLicenseId.
            if(serverAuthorizationRevoked||W1101LicenseMove.IsDeactivated||W6320ProLicense.HasIntegrityFailure||string.IsNullOrWhiteSpace(authorizationId)||!string.Equals(authorizationId,activeServerLicenseId,StringComparison.Ordinal))return false;
            if(string.Equals(authorizationId,DemoNetworkAuthorizationId,StringComparison.Ordinal))
                return W1703EditionConfig.BaseTimeLimited&&!W6320Activation.IsFullVersion&&activeDemoExpiresUtc>DateTime.UtcNow;
            // The full version must still have the same license id and the signed text.
            return W6320Activation.IsFullVersion&&string.Equals(authorizationId,W6320Activation.EffectiveLicenseId,StringComparison.Ordinal)&&!string.IsNullOrWhiteSpace(W6320Activation.SignedSourceTextForNetwork);
        }
        private static string CreateW1NetworkGrant(byte[] sessionKey)
        {
            bool demo=string.Equals(activeServerLicenseId,DemoNetworkAuthorizationId,StringComparison.Ordinal);
            string wliz=demo?"":W6320Activation.SignedSourceTextForNetwork;
            if(!demo&&string.IsNullOrWhiteSpace(wliz))throw new InvalidDataException("Die W1-Freigabe fehlt.");
            // Five lines separated by \n: the format tag, the Base64 session key, the Base64 UTF-8
            // signed license text, the demo expiry ticks, and the client limit. A demo sends empty
            // text and real ticks; a full license sends its text and 0.
            return NetworkGrantFormat+"\n"+Convert.ToBase64String(sessionKey)+"\n"+Convert.ToBase64String(Encoding.UTF8.GetBytes(wliz))+"\n"+(demo?activeDemoExpiresUtc.Ticks:0L).ToString(System.Globalization.CultureInfo.InvariantCulture)+"\n"+LicensedMaximumClients.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        private static byte[] AcceptW1NetworkGrant(W6100WireMessage response)
        {
            // Reads the format written by CreateW1NetworkGrant and needs exactly five parts with
            // the same format tag.
            string[] parts=(response.Payload??"").Split('\n');if(parts.Length!=5||parts[0]!=NetworkGrantFormat)throw new InvalidDataException("Die verifizierte W1-Freigabe hat ein unbekanntes Format.");
            byte[] key=Convert.FromBase64String(parts[1]);if(key.Length!=32)throw new InvalidDataException("Der W1-Sitzungsschlüssel ist ungültig.");
            // NumberStyles.None rejects signs and spaces. The client count must be between 1 and
            // 10.
            int clients;long expiry;if(!int.TryParse(parts[4],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out clients)||clients<1||clients>10||!long.TryParse(parts[3],System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out expiry))throw new InvalidDataException("Die W1-Arbeitsplatzfreigabe ist ungültig.");
            // The strict UTF-8 decoder throws on invalid bytes instead of replacing them.
            string wliz=new UTF8Encoding(false,true).GetString(Convert.FromBase64String(parts[2]));
            if(string.Equals(response.LicenseId,DemoNetworkAuthorizationId,StringComparison.Ordinal))
            {
                // A demo grant needs empty license text, a future expiry at most 45 days away, and
                // no more than 2 clients.
                if(!(W1703EditionConfig.BaseTimeLimited&&wliz.Length==0&&expiry>DateTime.UtcNow.Ticks&&expiry<=DateTime.UtcNow.AddDays(45).Ticks&&clients<=2))throw new InvalidDataException("Die 45-Tage-Freigabe von W1 ist abgelaufen oder ungültig.");
                W6320Activation.ClearInheritedAuthorization();
            }
            else
            {
                // A full grant must carry expiry 0 and license text that is accepted for the
                // sender's installation id.
                string error;if(expiry!=0L||!W6320Activation.ApplyInheritedFromW1(wliz,response.InstallationId,out error))throw new InvalidDataException("Die WLIZ von W1 konnte nicht verifiziert werden.");
                // If the license id or workstation count differs from what was applied, the
                // inherited license is removed again before throwing.
                if(!string.Equals(response.LicenseId,W6320Activation.EffectiveLicenseId,StringComparison.Ordinal)||W6320Activation.EffectiveAdditionalWorkstations!=clients){W6320Activation.ClearInheritedAuthorization();throw new InvalidDataException("Die Netzfreigabe stimmt nicht mit der signierten WLIZ überein.");}
            }
            // The id is stored only after every check has passed.
            lock(gate)clientNetworkAuthorizationId=response.LicenseId;
            return key;
        }




        internal static string ProductVersion { get { return "A02000"; } }
        /// <summary>
        /// Clamps the licensed workstations to 0 through 10; for example, 15 gives 10 and -1 gives
        /// 0.
        /// </summary>
        internal static int LicensedMaximumClients { get { return Math.Max(0,Math.Min(10,W6320ProLicense.AdditionalWorkstations)); } }
        internal static W6100NetworkRole ActiveRole { get { lock (gate) return activeRole; } }
        internal static W6100NetworkRole ConfiguredRole { get { lock (gate) return configuredRole; } }
        internal static bool IsClient { get { return ActiveRole == W6100NetworkRole.Client; } }
        internal static bool IsServer { get { return ActiveRole == W6100NetworkRole.Server; } }
        internal static bool ClientModeSelected { get { return W1703EditionConfig.RequiresClientRole; } }
        internal static string ComputerName { get { return Environment.MachineName; } }
        internal static long KnownGeneration { get { lock (gate) return generation; } }
        internal static string StatusMessage { get { lock (gate) return statusMessage; } }
        internal static bool ServerFunctionActivated
        {
            get
            {
                // Reads activeDemoExpiresUtc without taking gate.
                return W1703EditionConfig.RequiresServerRole&&
                    !W1101LicenseMove.IsDeactivated&&
                    (W6320Activation.IsFullVersion||
                     (W1703EditionConfig.BaseTimeLimited&&activeDemoExpiresUtc>DateTime.UtcNow));
            }
        }
        /// <summary>
        /// A pairing code counts as present only when the key is exactly 32 bytes long.
        /// </summary>
        internal static bool HasClientPairingCode { get { lock (gate) return clientProtocolKey != null && clientProtocolKey.Length == 32; } }
        internal static string ServerPairingCodeDisplay
        {
            get
            {
                lock (gate)
                {
                    // Empty unless this workstation is currently the Server and a code exists.
                    if (!IsServer || string.IsNullOrWhiteSpace(serverPairingCode)) return "";
                    return FormatPairingCode(serverPairingCode);
                }
            }
        }
        /// <summary>
        /// Expired sessions are removed before counting, so stale sessions are not included.
        /// </summary>
        internal static int ConnectedClientCount { get { lock (gate) { RemoveExpiredSessionsAndLocks(false); return sessions.Count; } } }

        internal static bool TryBeginExclusiveMaintenance(string operation,out string message)
        {
            lock(gate)
            {
                RemoveExpiredSessionsAndLocks(false);
                // Refused on a client, while another maintenance runs, or on a server that still
                // has sessions.
                if(configuredRole==W6100NetworkRole.Client||activeRole==W6100NetworkRole.Client)
                {
                    message="Diese Wartungsfunktion ist am Ergebnis-Arbeitsplatz gesperrt und darf nur am Server oder lokalen Einzelplatz ausgefuehrt werden.";
                    return false;
                }
                if(exclusiveMaintenanceActive)
                {
                    message="Es laeuft bereits eine exklusive W-Datenwartung: "+exclusiveMaintenanceOperation;
                    return false;
                }
                if(activeRole==W6100NetworkRole.Server&&sessions.Count>0)
                {
                    message="Die Datenwartung wurde nicht begonnen. Es sind noch "+sessions.Count+" Arbeitsplaetze am Server angemeldet. Bitte dort speichern und abmelden.";
                    return false;
                }
                exclusiveMaintenanceActive=true;
                exclusiveMaintenanceOperation=string.IsNullOrWhiteSpace(operation)?"W-Datenwartung":operation.Trim();
                // Stores the start generation so Complete can require a newer saved generation.
                exclusiveMaintenanceStartGeneration=generation;
                message="";
                return true;
            }
        }

        internal static void CompleteExclusiveMaintenance(AppData authoritative)
        {
            if(authoritative==null)throw new ArgumentNullException("authoritative");
            lock(gate)
            {
                if(!exclusiveMaintenanceActive)
                    throw new InvalidOperationException("Es ist keine exklusive W-Datenwartung aktiv.");
                // The data must have been saved as a new generation; for example, a start at 7
                // needs 8 or more.
                if(generation<=exclusiveMaintenanceStartGeneration)
                    throw new InvalidOperationException("Die Wartungsdaten wurden nicht als neue autoritative Datengeneration gespeichert.");
                // Clears all sessions, locks, hello nonces and held revisions, so connected
                // workstations must sign in again.
                sessions.Clear();
                recordLocks.Clear();
                recentHelloNonces.Clear();
                clientHeldLockRevisions.Clear();
                // If this throws, the collections are already cleared and the maintenance flag is
                // still set.
                if(activeRole==W6100NetworkRole.Server&&serverData==null)
                    throw new InvalidOperationException("Der neue autoritative Server-Datenstand fehlt nach dem Wartungs-Commit.");
                localNotifications.Add("Exklusive Datenwartung abgeschlossen: "+exclusiveMaintenanceOperation);
                exclusiveMaintenanceActive=false;
                exclusiveMaintenanceOperation="";
                exclusiveMaintenanceStartGeneration=0L;
                UpdateServerStatusIfActive();
            }
        }

        internal static void CancelExclusiveMaintenance()
        {
            lock(gate)
            {
                // Resets the maintenance state even when no maintenance is running.
                exclusiveMaintenanceActive=false;
                exclusiveMaintenanceOperation="";
                exclusiveMaintenanceStartGeneration=0L;
                UpdateServerStatusIfActive();
            }
        }

        internal static AppData CloneForTransaction(AppData value)
        {
            return CloneData(value);
        }
        internal static void Initialize(string competitionFile, string masterFile)
        {
            lock (gate)
            {
                // A second call does nothing once dataFile is set.
                if (!string.IsNullOrWhiteSpace(dataFile)) return;
                string newCompetitionFile = competitionFile ?? "";
                string newMasterFile = masterFile ?? "";
                string directory = Path.GetDirectoryName(newCompetitionFile);
                if (string.IsNullOrWhiteSpace(directory)) throw new InvalidOperationException("W-Mehrplatz: Datenordner fehlt.");
                try
                {
                    // The order matters: license setup provides installationId, the mutex is taken
                    // before any path is set, settings load before the role is applied, and the
                    // pairing code loads last.
                    Directory.CreateDirectory(directory);
                    W6320ProLicense.Initialize(directory);
                    installationId=W6320ProLicense.InstallationId;
                    AcquireNetworkStateLifetimeMutex();
                    dataFile = newCompetitionFile;
                    sharedFile = newMasterFile;
                    settingsFile = Path.Combine(directory, "netzwerk-w6100.ini");
                    settingsProtectionMarkerFile = Path.Combine(directory, "netzwerk-w6100.protected");
                    serverPairingFile = Path.Combine(directory, "server-paarung-w6120.dat");
                    clientPairingFile = Path.Combine(directory, "arbeitsplatz-paarung-w6120.dat");
                    workstationLedgerFile = Path.Combine(directory, "arbeitsplatz-kennungen-w6320.dat");
                    workstationLedgerMarkerFile = Path.Combine(directory, "arbeitsplatz-kennungen-w6320.protected");
                    LoadSettings();
                    ApplyInstalledNetworkRole();
                    LoadClientPairingCode();
                    // Maintenance runs every 3 seconds, starting 3 seconds from now.
                    maintenanceTimer = new Timer(MaintenanceTick, null, 3000, 3000);
                    return;
                }
                catch
                {
                    // On any failure everything returns to the uninitialized Local state and the
                    // mutex is released before the exception is rethrown.
                    ReleaseNetworkStateLifetimeMutex();
                    if (maintenanceTimer != null) { maintenanceTimer.Dispose(); maintenanceTimer = null; }
                    dataFile = ""; sharedFile = ""; settingsFile = ""; settingsProtectionMarkerFile = ""; serverPairingFile = ""; clientPairingFile = ""; workstationLedgerFile=""; workstationLedgerMarkerFile=""; installationId = ""; sessionId = "";
                    clientProtocolKey = null; clientSessionKey = null; knownWorkstations.Clear(); serverPairingCreatedThisStart=false; legacyLedgerMigrationInProgress=false; workstationLedgerGeneration=0L; configuredRole = W6100NetworkRole.Local;
                    activeRole = W6100NetworkRole.Local;
                    settingsIntegrityFailure=false;legacySettingsMigrationInProgress=false;settingsGeneration=0L;statusMessage = "W-Mehrplatz ist nicht initialisiert.";
                    throw;
                }
            }
        }
        internal static void StartConfiguredRole()
        {
            W6100NetworkRole desired;
            lock (gate)
            {
                // The role is read under gate, but enabling happens after gate is released. Local
                // does nothing, and the enable messages are discarded.
                if(settingsIntegrityFailure)return;
                desired = configuredRole;
            }
            if (desired == W6100NetworkRole.Server)
            {
                string message;
                SetServerEnabled(true, out message);
            }
            else if (desired == W6100NetworkRole.Client)
            {
                string message;
                SetClientEnabled(true, out message);
            }
        }
    }
}
