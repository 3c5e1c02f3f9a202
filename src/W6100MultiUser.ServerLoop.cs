/*
 * Runs the network side of a multi-user server. A TCP accept loop hands each accepted connection
 * to a thread-pool worker, which reads one wire message, processes it under the shared gate lock
 * and writes one signed reply. A UDP discovery loop answers an exact request text with a signed
 * server description. The sessions, record locks, server data, generation counter and workstation
 * ledger are shared through gate, and a machine-wide named mutex guards the protected network
 * state across processes. Both loops check the server epoch before and after each blocking call,
 * so loops from an earlier start stop once a newer epoch is active. A HELLO creates a session with
 * its own 32-byte key, and every later request must be signed with that key and carry an
 * increasing sequence number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace SchiesssportManagerW
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// Returns at once when this process already owns the mutex, so repeated calls do not nest.
        /// Otherwise it waits up to 30 seconds for a machine-wide mutex named after the
        /// installation.
        /// </summary>
        private static void AcquireNetworkStateLifetimeMutex()
        {
            if (ownsNetworkStateLifetimeMutex && networkStateLifetimeMutex != null)
                return;
            if (string.IsNullOrWhiteSpace(installationId))
                throw new InvalidOperationException("W-Netzwerkschutz: Installationskennung fehlt.");
            // Hashing customer id and installation id gives each installation its own mutex name
            // of fixed length and safe characters, so two installations on one machine do not
            // block each other.
            string stateHash = Sha256Hex(Encoding.UTF8.GetBytes(W1703EditionConfig.CompatibilityCustomerId + "|" + installationId));
            // The Global\ prefix makes the name visible across Windows sessions, not only within
            // the current logon session.
            Mutex mutex = new Mutex(false, "Global\\SyraLio-W6100-NetworkState-" + stateHash);
            bool acquired = false;
            try
            {
                // An abandoned mutex is owned by the caller once the exception is raised, so it
                // counts as acquired. The previous owner ended without releasing it.
                try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(30)); }
                catch (AbandonedMutexException) { acquired = true; }
                if (!acquired)
                    throw new InvalidOperationException("Ein anderer W-Prozess bearbeitet bereits den geschützten Netzwerkzustand.");
                networkStateLifetimeMutex = mutex;
                ownsNetworkStateLifetimeMutex = true;
            }
            catch
            {
                // Release only a mutex this call really owns; calling ReleaseMutex on an unowned
                // mutex throws.
                if (acquired)
                {
                    try { mutex.ReleaseMutex(); }
                    catch { }
                }
                // The handle is disposed on every failure path, and the exception is rethrown so
                // the caller sees why startup failed.
                mutex.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Clears both static fields before releasing, so later callers see the mutex as gone even
        /// if release or dispose throws. Errors are swallowed because this runs during shutdown.
        /// </summary>
        private static void ReleaseNetworkStateLifetimeMutex()
        {
            Mutex mutex = networkStateLifetimeMutex;
            bool owner = ownsNetworkStateLifetimeMutex;
            networkStateLifetimeMutex = null;
            ownsNetworkStateLifetimeMutex = false;
            if (mutex == null)
                return;
            if (owner)
            {
                try { mutex.ReleaseMutex(); }
                catch { }
            }
            try { mutex.Dispose(); }
            catch { }
        }

        /// <summary>
        /// Each pass accepts one client and either closes it or passes it, along with one
        /// connection counter and one slot, to a pool worker. The locals remote and slotHeld record
        /// what this thread still owns, so each catch block undoes exactly that and nothing twice.
        /// </summary>
        private static void ServerLoop(TcpListener listener, long epoch)
        {
            while (true)
            {
                TcpClient accepted = null;
                string remote = "";
                bool slotHeld = false;
                try
                {
                    // Checked before blocking, and again after AcceptTcpClient returns, because a
                    // restart can happen while the accept is waiting.
                    if (!IsServerEpochActive(listener, epoch)) break;
                    accepted = listener.AcceptTcpClient();
                    if (!IsServerEpochActive(listener, epoch))
                    {
                        accepted.Close();
                        break;
                    }
                    IPEndPoint endpoint = accepted.Client.RemoteEndPoint as IPEndPoint;
                    // Only private or local peers are served; other connections are closed without
                    // any reply.
                    if (endpoint == null || !IsPrivateOrLocalAddress(endpoint.Address))
                    {
                        accepted.Close();
                        continue;
                    }
                    remote = endpoint.Address.ToString();
                    // Client source ports are usually unique per connection; count and
                    // bound invalid first requests by source address instead.
                    if (!TryEnterConnection(remote))
                    {
                        accepted.Close();
                        continue;
                    }
                    // The short initial receive timeout bounds how long a silent client can hold a
                    // worker; sends are capped at 15 seconds.
                    accepted.ReceiveTimeout = InitialReceiveTimeoutMilliseconds;
                    accepted.SendTimeout = 15000;
                    accepted.ReceiveBufferSize = BrowserBodyLimit;
                    accepted.SendBufferSize = BrowserBodyLimit;
                    // Bound worker-thread growth. A saturated accept transfers
                    // ownership of this temporary counter to the active worker.
                    if (!connectionSlots.Wait(0))
                    {
                        ExitConnection(remote);
                        remote = "";
                        accepted.Close();
                        continue;
                    }
                    slotHeld = true;
                    TcpClient captured = accepted;
                    string capturedAddress = remote;
                    // If queuing succeeds, the worker's finally becomes the only place that
                    // releases the counter and the slot, so the locals are cleared to keep the
                    // catch blocks below from releasing them again.
                    if (ThreadPool.QueueUserWorkItem(delegate(object _)
                    {
                        try { HandleClient(captured, capturedAddress, epoch); }
                        finally
                        {
                            ExitConnection(capturedAddress);
                            connectionSlots.Release();
                        }
                    }))
                    {
                        remote = "";
                        slotHeld = false;
                    }
                    else
                    {
                        // Queuing failed, so this thread still owns everything and undoes counter,
                        // slot and connection itself.
                        ExitConnection(capturedAddress);
                        remote = "";
                        connectionSlots.Release();
                        slotHeld = false;
                        captured.Close();
                    }
                }
                catch (SocketException)
                {
                    if (slotHeld) connectionSlots.Release();
                    if (!string.IsNullOrWhiteSpace(remote)) ExitConnection(remote);
                    if (accepted != null) try { accepted.Close(); } catch { }
                    if (!IsServerEpochActive(listener, epoch)) break;
                }
                catch (ObjectDisposedException)
                {
                    if (slotHeld) connectionSlots.Release();
                    if (!string.IsNullOrWhiteSpace(remote)) ExitConnection(remote);
                    if (accepted != null) try { accepted.Close(); } catch { }
                    break;
                }
                catch
                {
                    if (slotHeld) connectionSlots.Release();
                    if (!string.IsNullOrWhiteSpace(remote)) ExitConnection(remote);
                    if (accepted != null) try { accepted.Close(); } catch { }
                }
            }
        }

        /// <summary>
        /// Serves UDP discovery until the epoch ends or the socket is disposed. Non-matching or
        /// non-local datagrams are dropped without a reply.
        /// </summary>
        private static void DiscoveryLoop(UdpClient listener, long epoch)
        {
            while (true)
            {
                try
                {
                    if (!IsServerEpochActive(listener, epoch)) break;
                    // Receive overwrites this endpoint with the sender's address, which is then
                    // used for the filter and as the reply target.
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = listener.Receive(ref remote);
                    if (!IsServerEpochActive(listener, epoch)) break;
                    if (!IsPrivateOrLocalAddress(remote.Address))
                        continue;
                    string text = Encoding.UTF8.GetString(data);
                    // Exact ordinal match: any other text, including the same words with other
                    // casing or trailing whitespace, gets no answer.
                    if (!string.Equals(text, DiscoveryRequest, StringComparison.Ordinal))
                        continue;
                    byte[] key;
                    string serverId;
                    // Key and server id are read together under gate, so the id in the reply
                    // always belongs to the key that signs it.
                    lock (gate)
                    {
                        key = GetServerProtocolKey();
                        serverId = ComputeServerId(key);
                    }
                    // Fields are joined with '|' and the signature over exactly this body is
                    // appended as a last field. For example, version fields, the name, port and id
                    // become five fields, plus a sixth for the signature.
                    string body = ProtocolVersion + "|" + ProductVersion + "|" + ComputerName + "|" + TcpPort.ToString(CultureInfo.InvariantCulture) + "|" + serverId;
                    string reply = body + "|" + SignText(body, key);
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    listener.Send(bytes, bytes.Length, remote);
                }
                catch (SocketException)
                {
                    if (!IsServerEpochActive(listener, epoch)) break;
                }
                catch (ObjectDisposedException) { break; }
                catch { }
            }
        }

        /// <summary>
        /// Handles exactly one request and one response per connection; the using block closes the
        /// client on every path. Failures are turned into a signed error reply where possible.
        /// </summary>
        private static void HandleClient(TcpClient client, string remoteAddress, long epoch)
        {
            using (client)
            {
                W6100WireMessage request = null;
                byte[] responseKey = null;
                try
                {
                    NetworkStream stream = client.GetStream();
                    request = ReadWire(stream, MaximumRequestMessageBytes);
                    if (!IsServerEpochActive(epoch)) return;
                    // HELLO attempts are rate-limited per source address before any protocol work
                    // runs, and that work includes a license refresh.
                    bool hello = request != null && string.Equals(request.Kind, "HELLO", StringComparison.Ordinal);
                    W6100WireMessage response;
                    if (hello && !AllowHelloAttempt(remoteAddress))
                    {
                        if (!IsServerEpochActive(epoch)) return;
                        // Even a rate-limit refusal is signed, with the server protocol key,
                        // because no session key exists yet.
                        lock (gate) { responseKey = GetServerProtocolKey(); }
                        response = NewResponse(false, "Zu viele Anmeldeversuche von diesem Rechner. Bitte eine Minute warten.");
                    }
                    else
                    {
                        // The license state is refreshed before HELLO processing, so a session is
                        // admitted against current license data.
                        if (hello) W6320ProLicense.Refresh();
                        response = ProcessRequest(request, out responseKey, epoch);
                    }
                    // No reply is written if the server restarted while the request was handled.
                    if (!IsServerEpochActive(epoch)) return;
                    PrepareResponse(request, response);
                    WriteWire(stream, response, responseKey);
                }
                catch (Exception ex)
                {
                    try
                    {
                        if (!IsServerEpochActive(epoch)) return;
                        if (responseKey == null)
                        {
                            lock (gate) { responseKey = GetServerProtocolKey(); }
                        }
                        W6100WireMessage response = NewResponse(false, ex.Message);
                        PrepareResponse(request, response);
                        WriteWire(client.GetStream(), response, responseKey);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Processing runs in three stages: it picks the reply key, checks the message structure
        /// outside the lock, then verifies and executes inside gate. responseKey is set before
        /// every return, so HandleClient can always sign the reply. For sessions it is the session
        /// key once the session is found, and for HELLO it is the server protocol key.
        /// </summary>
        private static W6100WireMessage ProcessRequest(W6100WireMessage request, out byte[] responseKey, long epoch)
        {
            lock (gate)
            {
                responseKey = serverProtocolKey == null ? null : (byte[])serverProtocolKey.Clone();
                // The epoch is checked under gate so a stopped server cannot accept new work
                // between this check and the key read.
                if (!IsServerEpochActiveLocked(epoch))
                    return NewResponse(false, "W-Server ist nicht mehr aktiv. Bitte erneut verbinden.");
                // Bind this response to the protocol generation loaded for this
                // exact connection. If a restart replaces the server message key
                // while the request is being processed, the reply remains
                // authenticated with the client's original key and is rejected as
                // stale by that connection instead of poisoning a later reconnect.
                responseKey = GetServerProtocolKey();
            }
            // ReadWire may return null, for example for an empty or unreadable message; that is
            // answered here rather than throwing.
            if (request == null)
                return NewResponse(false, "Leere Anfrage.");
            // Length limits are checked before any comparison, so oversized fields are refused
            // cheaply.
            if ((request.Protocol ?? "").Length > 64 || (request.ProductVersion ?? "").Length > 32)
                return NewResponse(false, "Ungültiger Aufbau der W-Netzwerkanfrage.");
            if (!string.Equals(request.Protocol, ProtocolVersion, StringComparison.Ordinal))
                return NewResponse(false, "W-Netzwerkgeneration passt nicht. Server: " + ProtocolVersion + ", Arbeitsplatz: " + request.Protocol + ".");
            // LicenseId may be empty only on HELLO; every other kind must carry a valid id of up
            // to 96 characters. A payload, when present, must be marked protected, and negative
            // sequence numbers are refused.
            if (!IsAllowedRequestKind(request.Kind) ||
                (request.ComputerName ?? "").Length > 64 ||
                !IsValidIdentifier(request.InstallationId, 64) ||
                ((request.Kind != "HELLO" || !string.IsNullOrEmpty(request.LicenseId)) && !IsValidIdentifier(request.LicenseId, 96)) ||
                (request.SessionId ?? "").Length > 64 ||
                (request.CorrelationId ?? "").Length > 64 ||
                (request.LockKey ?? "").Length > 160 ||
                (request.Message ?? "").Length > 1000 ||
                (request.Signature ?? "").Length > 128 ||
                !IsValidServerId(request.ServerId) ||
                request.Sequence < 0 ||
                (!string.IsNullOrEmpty(request.Payload) && !request.PayloadProtected))
                return NewResponse(false, "Ungültiger Aufbau der W-Netzwerkanfrage.");

            // Everything from here on reads or changes shared state and runs under gate, so
            // sessions, locks, data and generation change together.
            lock (gate)
            {
                if (!IsServerEpochActiveLocked(epoch))
                    return NewResponse(false, "W-Server ist nicht mehr aktiv. Bitte erneut verbinden.");
                // Expired sessions and locks are purged first, so the capacity and lock checks
                // below see only live entries.
                RemoveExpiredSessionsAndLocks(true);
                if (exclusiveMaintenanceActive)
                    return NewResponse(false, "SERVER-WARTUNG AKTIV: " + exclusiveMaintenanceOperation + ". Bitte nach Abschluss neu anmelden.");
                string expectedServerId = ComputeServerId(GetServerProtocolKey());

                // HELLO is checked in this order: signature with the server protocol key,
                // freshness, server identity, nonce format, then replay. The nonce is recorded
                // before the payload is unprotected and before the license checks, so a refused
                // HELLO still uses up its nonce.
                if (request.Kind == "HELLO")
                {
                    byte[] helloKey = GetServerProtocolKey();
                    responseKey = helloKey;
                    if (!Verify(request, helloKey))
                        return NewResponse(false, "W-Protokollprüfung fehlgeschlagen.");
                    if (!IsFreshMessage(request))
                        return NewResponse(false, "W-Anmeldung ist abgelaufen. Bitte erneut verbinden.");
                    if (!string.Equals(request.ServerId, expectedServerId, StringComparison.Ordinal))
                        return NewResponse(false, "Serveridentität stimmt nicht.");
                    if (!IsValidNonce(request.Nonce))
                        return NewResponse(false, "Ungültige Anmeldekennung.");
                    RemoveExpiredHelloNonces();
                    // A nonce seen within the retention window is refused, so replaying a captured
                    // HELLO cannot open a second session.
                    if (recentHelloNonces.ContainsKey(request.Nonce))
                        return NewResponse(false, "Diese Anmeldung wurde bereits verwendet.");
                    recentHelloNonces[request.Nonce] = DateTime.UtcNow;
                    UnprotectPayload(request, helloKey);
                    if (serverAuthorizationRevoked || W1101LicenseMove.IsDeactivated)
                        return LicenseDeactivatedResponse();
                    return HandleHello(request);
                }

                W6100SessionInfo session;
                // Any other kind needs a live session; an unknown or purged session id gets a
                // clear re-login message.
                if (string.IsNullOrWhiteSpace(request.SessionId) || !sessions.TryGetValue(request.SessionId, out session))
                    return NewResponse(false, "Sitzung ist nicht mehr gültig. Bitte neu am Server anmelden.");
                responseKey = session.MessageKey == null ? null : (byte[])session.MessageKey.Clone();
                // The session key must be exactly 32 bytes, as created in HandleHello; anything
                // else fails closed.
                if (responseKey == null || responseKey.Length != 32 || !Verify(request, responseKey))
                    return NewResponse(false, "Sitzungssignatur ist ungültig.");
                if (!IsFreshMessage(request) || !IsValidNonce(request.Nonce))
                    return NewResponse(false, "Nachricht ist abgelaufen oder ungültig.");
                if (!string.Equals(request.ServerId, expectedServerId, StringComparison.Ordinal))
                    return NewResponse(false, "Serveridentität stimmt nicht.");
                // Sequence numbers must strictly increase. With LastSequence 5, a request with 5
                // is refused and one with 6 is accepted. The stored value is only advanced further
                // down, after all checks pass.
                if (request.Sequence <= session.LastSequence)
                    return NewResponse(false, "Wiederholte oder verspätete Netzwerknachricht wurde abgelehnt.");
                if (!AllowSessionRequest(session, request.Kind))
                    return NewResponse(false, "Zu viele Netzwerkanfragen. Bitte kurz warten.");
                UnprotectPayload(request, responseKey);
                // Installation and license ids are compared case-insensitively here, while the
                // server id check uses ordinal comparison.
                if (!string.Equals(session.InstallationId, request.InstallationId, StringComparison.OrdinalIgnoreCase))
                    return NewResponse(false, "Arbeitsplatzkennung passt nicht zur Sitzung.");
                if (!string.Equals(session.LicenseId, request.LicenseId, StringComparison.OrdinalIgnoreCase))
                    return NewResponse(false, "W-Lizenzkennung passt nicht zur Sitzung. Der Mehrplatzbetrieb wurde gesperrt.");
                // After a license deactivation the session stays alive long enough to be told, but
                // its record locks are freed at once.
                if (serverAuthorizationRevoked || W1101LicenseMove.IsDeactivated)
                {
                    // Let the client unwind while releasing the record locks held by this session.
                    session.LastSeenUtc = DateTime.UtcNow;
                    ReleaseSessionLocks(session.SessionId);
                    return LicenseDeactivatedResponse();
                }
                if (LicensedMaximumClients < 1 || !IsActiveServerAuthorizationValidLocked(session.LicenseId))
                    return LicenseDeactivatedResponse();
                session.LastSequence = request.Sequence;
                session.LastSeenUtc = DateTime.UtcNow;

                // A heartbeat extends every lock held by this session to 20 seconds from now. It
                // returns the current generation and drains queued notifications as newline-joined
                // text, so each notice is delivered once.
                if (request.Kind == "HEARTBEAT")
                {
                    foreach (W6100LockInfo held in recordLocks.Values.Where(delegate(W6100LockInfo x) { return x.SessionId == session.SessionId; }))
                        held.LeaseUntilUtc = DateTime.UtcNow.AddSeconds(20);
                    W6100WireMessage response = NewResponse(true, "Verbunden");
                    response.Generation = generation;
                    if (session.Notifications.Count > 0)
                    {
                        response.Payload = string.Join("\n", session.Notifications.ToArray());
                        session.Notifications.Clear();
                    }
                    return response;
                }
                // Logout removes the session and frees its locks before the broadcast and status
                // update, so both already reflect the departure.
                if (request.Kind == "LOGOUT")
                {
                    string name = session.ComputerName;
                    sessions.Remove(session.SessionId);
                    ReleaseSessionLocks(session.SessionId);
                    Broadcast(name + " hat sich abgemeldet.", session.SessionId);
                    UpdateServerStatus();
                    return NewResponse(true, "Abgemeldet");
                }
                if (request.Kind == "GET_DATA")
                {
                    EnsureServerDataLoaded();
                    W6100WireMessage response = NewResponse(true, "Datenstand vom Server");
                    response.Payload = SerializeData(serverData);
                    response.Generation = generation;
                    return response;
                }
                // The server's own name comes first, then one line per session sorted by computer
                // name.
                if (request.Kind == "GET_MEMBERS")
                {
                    W6100WireMessage response = NewResponse(true, "Aktuell im System angemeldet");
                    List<string> lines = new List<string> { "SERVER: " + ComputerName };
                    lines.AddRange(sessions.Values.OrderBy(delegate(W6100SessionInfo x) { return x.ComputerName; }).Select(delegate(W6100SessionInfo x) { return "Arbeitsplatz: " + x.ComputerName; }));
                    response.Payload = string.Join("\n", lines.ToArray());
                    return response;
                }
                // Saves are throttled to one every two seconds per session. The change is applied
                // to a clone and written to disk before serverData is swapped, so a throw from
                // validation or SavePair leaves the live data unchanged.
                if (request.Kind == "SAVE_RESULTS")
                {
                    if (DateTime.UtcNow - session.LastSaveUtc < TimeSpan.FromSeconds(2))
                        return NewResponse(false, "Ergebnisdaten werden zu schnell hintereinander gesendet. Bitte kurz warten.");
                    EnsureServerDataLoaded();
                    W6100ResultUpdateBatch batch = DeserializeResultBatch(request.Payload);
                    AppData candidate = CloneData(serverData);
                    // When nothing changed, nothing is written and LastSaveUtc stays as it was, so
                    // the next save is not throttled.
                    if (ApplyClientResultUpdates(candidate, batch, session.SessionId) == 0)
                    {
                        W6100WireMessage unchanged = NewResponse(true, "Keine Ergebnisänderungen; aktueller Serverstand übernommen.");
                        unchanged.Payload = SerializeData(serverData);
                        unchanged.Generation = generation;
                        return unchanged;
                    }
                    // Serialized before saving so the reply carries exactly the state that was
                    // written.
                    string candidateState = SerializeData(candidate);
                    W6100DataSafety.SavePair(candidate, dataFile, sharedFile);
                    serverData = candidate;
                    session.LastSaveUtc = DateTime.UtcNow;
                    // Generation always grows and follows the clock: with generation 100 and a
                    // tick count near 6.4e17, it jumps to the tick count; if it is already ahead
                    // of the clock it simply goes up by one.
                    generation = Math.Max(generation + 1, DateTime.UtcNow.Ticks);
                    Broadcast(session.ComputerName + " hat Ergebnisdaten gespeichert.", session.SessionId);
                    W6100WireMessage response = NewResponse(true, "Ergebnisdaten am Server gespeichert");
                    response.Payload = candidateState;
                    response.Generation = generation;
                    return response;
                }
                // The lock key is checked for form and its expected revision is read first. Caps
                // on total and per-session locks apply only to new keys, so renewing a key already
                // in the table is never refused by the caps.
                if (request.Kind == "LOCK")
                {
                    string error = "";
                    int expectedRevision;
                    if (!TryValidateParticipantLockKey(request.LockKey, out expectedRevision, out error))
                        return NewResponse(false, error);
                    if (recordLocks.Count >= MaximumTotalLocks && !recordLocks.ContainsKey(request.LockKey))
                        return NewResponse(false, "Zu viele gleichzeitige Datensatzsperren.");
                    if (recordLocks.Values.Where(delegate(W6100LockInfo x) { return x.SessionId == session.SessionId; }).Count() >= MaximumLocksPerSession && !recordLocks.ContainsKey(request.LockKey))
                        return NewResponse(false, "Dieser Arbeitsplatz hält bereits die maximal zulässige Anzahl von Datensatzsperren.");
                    bool locked = AcquireLock(request.LockKey, session.SessionId, session.ComputerName, out error);
                    W6100WireMessage response = NewResponse(locked, error);
                    // The revision goes back to the client only on success, so the client can send
                    // it later as ExpectedRevision.
                    response.RecordRevision = locked ? expectedRevision : 0;
                    return response;
                }
                // Only the owning session's lock is removed; the reply is success even when no
                // such lock existed or another session holds it.
                if (request.Kind == "UNLOCK")
                {
                    if (!IsValidLockKeySyntax(request.LockKey))
                        return NewResponse(false, "Ungültiger Sperrschlüssel.");
                    W6100LockInfo held;
                    if (recordLocks.TryGetValue(request.LockKey, out held) && held.SessionId == session.SessionId)
                        recordLocks.Remove(request.LockKey);
                    return NewResponse(true, "Datensatz freigegeben.");
                }
                return NewResponse(false, "Unbekannter W-Vorgang: " + request.Kind);
            }
        }

        /// <summary>
        /// Must list exactly the kinds handled in ProcessRequest; any other kind is refused in the
        /// structure check.
        /// </summary>
        private static bool IsAllowedRequestKind(string kind)
        {
            return kind == "HELLO" || kind == "HEARTBEAT" || kind == "LOGOUT" || kind == "GET_DATA" ||
                   kind == "GET_MEMBERS" || kind == "SAVE_RESULTS" || kind == "LOCK" || kind == "UNLOCK";
        }

        // A Pro license may authorize at most ten additional concurrent W workstations.
        // The check is performed only under gate before a session is inserted.
        private static bool CanAdmitAdditionalClient(int licensedAdditionalClients, int activeClientCount)
        {
            // With 3 licensed clients, 2 active sessions are admitted another, while 3 are not. A
            // licensed count of 0 or 11 admits none.
            return licensedAdditionalClients >= 1 && licensedAdditionalClients <= 10 &&
                   activeClientCount >= 0 && activeClientCount < licensedAdditionalClients;
        }

        /// <summary>
        /// Runs under gate from ProcessRequest. It checks the server license, binds the
        /// installation id to license and computer name in the persistent ledger, refuses
        /// duplicates and over-capacity, then creates the session and returns its grant.
        /// </summary>
        private static W6100WireMessage HandleHello(W6100WireMessage request)
        {
            // The server's own license decides; a HELLO cannot bring its own license id.
            int maximum = LicensedMaximumClients;
            string serverLicenseId = activeServerLicenseId;
            if (maximum < 1 || !IsActiveServerAuthorizationValidLocked(serverLicenseId))
                return NewResponse(false, "Der Server besitzt keine gültige Pro-Freischaltung. Der Mehrplatzbetrieb bleibt gesperrt.");

            if (!IsValidIdentifier(request.InstallationId, 64))
                return NewResponse(false, "Arbeitsplatzkennung fehlt oder ist ungültig. Bitte die Netzwerkeinstellung dieses Arbeitsplatzes zurücksetzen.");
            // For a valid client HELLO only, the edition-chosen server license id is
            // the protected session/capacity key. A held W-DEMO-45-TAGE workstation
            // is exactly migrated here after the installation is activated.
            request.LicenseId = serverLicenseId;
            // The cleaned name is used in every comparison and is stored, so ledger entries and
            // sessions compare on the same form.
            string newComputerName = CleanComputerName(request.ComputerName);

            W6100KnownWorkstation knownWorkstation;
            bool newKnownWorkstation = false;
            // A known installation must match its ledger entry. The only change allowed is from
            // the demo authorization to the server's full license on the same computer name.
            if (knownWorkstations.TryGetValue(request.InstallationId, out knownWorkstation))
            {
                // A legacy binding is intentionally not overwritten when it points
                // to another real customer, family, or computer name.
                if (knownWorkstation != null &&
                    string.Equals(knownWorkstation.LicenseId, DemoNetworkAuthorizationId, StringComparison.Ordinal) &&
                    !string.Equals(request.LicenseId, DemoNetworkAuthorizationId, StringComparison.Ordinal) &&
                    string.Equals(knownWorkstation.ComputerName, newComputerName, StringComparison.OrdinalIgnoreCase))
                {
                    // Persist on the server before issuing/enrolling the permanent grant.
                    string previousLicenseId = knownWorkstation.LicenseId;
                    // The entry is changed in memory first and reverted if saving the ledger
                    // fails, so memory and file do not drift apart.
                    knownWorkstation.LicenseId = request.LicenseId;
                    try { SaveWorkstationLedger(); }
                    catch (Exception ex)
                    {
                        knownWorkstation.LicenseId = previousLicenseId;
                        return NewResponse(false, "Die bestehende Demo-Arbeitsplatzbindung konnte nicht zur Vollversion übernommen werden: " + ex.Message);
                    }
                }
                // After a possible upgrade, any remaining difference in license id or computer
                // name refuses the installation.
                if (knownWorkstation == null ||
                    !string.Equals(knownWorkstation.LicenseId, request.LicenseId, StringComparison.Ordinal) ||
                    !string.Equals(knownWorkstation.ComputerName, newComputerName, StringComparison.OrdinalIgnoreCase))
                    return NewResponse(false, "Diese W-Installationskennung ist dauerhaft einem anderen Rechner oder einer anderen Lizenzfamilie zugeordnet. Eine kopierte Installation wurde gesperrt.");
            }
            else
            {
                newKnownWorkstation = true;
            }

            // Looks for a live session of the same installation, compared case-insensitively.
            W6100SessionInfo existingInstallation = sessions.Values.FirstOrDefault(delegate(W6100SessionInfo x) { return string.Equals(x.InstallationId, request.InstallationId, StringComparison.OrdinalIgnoreCase); });
            if (existingInstallation != null &&
                (!string.Equals(existingInstallation.LicenseId, request.LicenseId, StringComparison.Ordinal) ||
                 !string.Equals(existingInstallation.ComputerName, newComputerName, StringComparison.OrdinalIgnoreCase)))
                return NewResponse(false, "W-Installations- und Lizenzkennung passen nicht zusammen. Der Mehrplatzbetrieb wurde gesperrt.");

            // The installation identity is a per-workstation license: do not admit
            // a second live session with the same stored W-KENNUNG.
            if (existingInstallation != null)
                return NewResponse(false, "Diese W-Installationskennung ist bereits aktiv angemeldet. Bitte zuerst den vorhandenen Arbeitsplatz abmelden oder kurz auf dessen automatische Abmeldung warten.");
            // Capacity counts all live sessions, so it must run after the purge of expired
            // sessions done in ProcessRequest.
            if (!CanAdmitAdditionalClient(maximum, sessions.Count))
                return NewResponse(false, "Die freigeschaltete Arbeitsplatzgrenze ist erreicht. Dieser Arbeitsplatz wurde nicht angemeldet.");

            // A new installation is added to the ledger only after every refusal check passes. It
            // is removed again if saving fails, so an unsaved binding never stays in memory.
            if (newKnownWorkstation)
            {
                if (knownWorkstations.Count >= MaximumKnownWorkstations)
                    return NewResponse(false, "Die sichere Liste bekannter W-Arbeitsplätze ist voll. Bitte den Hersteller-Support kontaktieren.");
                knownWorkstations.Add(request.InstallationId, new W6100KnownWorkstation { LicenseId = request.LicenseId, ComputerName = newComputerName });
                try { SaveWorkstationLedger(); }
                catch (Exception ex)
                {
                    knownWorkstations.Remove(request.InstallationId);
                    return NewResponse(false, "Die Arbeitsplatzkennung konnte am Server nicht sicher gespeichert werden: " + ex.Message);
                }
            }

            // Each session gets a fresh random 32-byte message key. LastSequence starts at 0, so
            // the first request must carry sequence 1 or more. LastSaveUtc starts at MinValue, so
            // the first save is never throttled.
            DateTime now = DateTime.UtcNow;
            W6100SessionInfo info = new W6100SessionInfo
            {
                SessionId = Guid.NewGuid().ToString("N"),
                InstallationId = request.InstallationId,
                LicenseId = request.LicenseId,
                ComputerName = newComputerName,
                ConnectedUtc = now,
                LastSeenUtc = now,
                MessageKey = RandomBytes(32),
                LastSequence = 0,
                RequestWindowUtc = now,
                RequestsInWindow = 0,
                LastSaveUtc = DateTime.MinValue
            };
            sessions.Add(info.SessionId, info);
            Broadcast(info.ComputerName + " hat sich angemeldet.", info.SessionId);
            UpdateServerStatus();
            W6100WireMessage response = NewResponse(true, "Am W-Server angemeldet");
            response.SessionId = info.SessionId;
            // The payload carries a grant built from the session key, which the client needs to
            // sign its later requests.
            response.Payload = CreateW1NetworkGrant(info.MessageKey);
            response.LicenseId = serverLicenseId;
            response.Generation = generation;
            return response;
        }

        /// <summary>
        /// Applies a batch to the given data, which SAVE_RESULTS passes as a clone, and returns how
        /// many records really changed. Any invalid entry throws and drops the whole batch. For
        /// each record, this session must hold a live lock and the client's expected revision must
        /// equal the current one.
        /// </summary>
        private static int ApplyClientResultUpdates(AppData authoritative, W6100ResultUpdateBatch batch, string ownerSessionId)
        {
            if (authoritative == null || batch == null || batch.Updates == null) throw new InvalidDataException("Ungültiges Ergebnisdatenpaket.");
            if (batch.Updates.Count < 1 || batch.Updates.Count > MaximumResultUpdates) throw new InvalidDataException("Pro Speichervorgang sind ein bis vier Ergebnisdatensätze zulässig.");
            // Duplicates are found case-insensitively, while the record lookups below use ordinal
            // matching.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int changed = 0;
            foreach (W6100ResultUpdate update in batch.Updates)
            {
                if (update == null || !IsValidIdentifier(update.CompetitionId, 64) || !IsValidIdentifier(update.ParticipantId, 64))
                    throw new InvalidDataException("Ein Ergebnisdatensatz besitzt keine gültige Kennung.");
                string key = update.CompetitionId + "|" + update.ParticipantId;
                if (!seen.Add(key)) throw new InvalidDataException("Ein Ergebnisdatensatz wurde doppelt gesendet.");
                CompetitionRecord competition = (authoritative.Competitions ?? new List<CompetitionRecord>()).FirstOrDefault(delegate(CompetitionRecord x) { return x != null && string.Equals(x.Id, update.CompetitionId, StringComparison.Ordinal); });
                ParticipantResult target = competition == null ? null : (competition.Participants ?? new List<ParticipantResult>()).FirstOrDefault(delegate(ParticipantResult x) { return x != null && string.Equals(x.Id, update.ParticipantId, StringComparison.Ordinal); });
                if (competition == null || target == null)
                    throw new InvalidOperationException("Der Ergebnisdatensatz existiert am Server nicht mehr. Bitte den aktuellen Serverstand übernehmen.");
                string targetLockKey = ParticipantLockKey(competition.Id, target.Id);
                W6100LockInfo owner;
                // The lock must exist, belong to this session and still be inside its lease; an
                // expired lease counts as no lock.
                if (!recordLocks.TryGetValue(targetLockKey, out owner) ||
                    !string.Equals(owner.SessionId, ownerSessionId, StringComparison.OrdinalIgnoreCase) ||
                    owner.LeaseUntilUtc < DateTime.UtcNow)
                    throw new InvalidOperationException("Der Datensatz " + target.FullName + " wurde ohne aktive Sperre gesendet. Bitte erneut öffnen.");
                // Optimistic check: if another save raised the revision since the client locked
                // the record, the update is refused.
                if (update.ExpectedRevision != target.Revision)
                    throw new InvalidOperationException("Der Datensatz " + target.FullName + " wurde inzwischen geändert. Bitte neu laden und die Eingabe wiederholen.");
                ValidateResultUpdate(competition, update);
                // ValidateResultUpdate runs before this comparison, so even an unchanged record
                // must pass validation.
                if (!ResultUpdateChangesTarget(target, update))
                {
                    // Saving an unchanged opened record is common. Keep its lock alive
                    // without changing revision or broadcasting a meaningless update
                    // to all other clients.
                    owner.LeaseUntilUtc = DateTime.UtcNow.AddSeconds(20);
                    continue;
                }
                // Compute the summary on the server, not trust a client-supplied Sum.
                decimal sum = update.SeriesValues.Sum();
                target.SeriesValues = new List<decimal>(update.SeriesValues);
                target.HasTotalCorrection = update.HasTotalCorrection;
                target.CorrectedTotal = update.HasTotalCorrection ? update.CorrectedTotal : 0m;
                target.CalculatedTotalAtCorrection = update.HasTotalCorrection ? sum : 0m;
                target.TotalCorrectionReason = update.HasTotalCorrection ? (update.TotalCorrectionReason ?? "").Trim() : "";
                target.TotalCorrectedAt = update.HasTotalCorrection ? DateTime.Now : DateTime.MinValue;
                target.TieDistanceMm = update.TieDistanceMm;
                target.TieDistanceEntered = update.TieDistanceEntered;
                target.ManualPriority = update.ManualPriority;
                target.Note = (update.Note ?? "").Trim();
                target.ModifiedAt = DateTime.Now;
                // A revision of 0 or 1 becomes 2 and 5 becomes 6, so a saved record always has a
                // revision of at least 2. The competition revision is raised the same way.
                target.Revision = Math.Max(1, target.Revision) + 1;
                competition.ModifiedAt = DateTime.Now;
                competition.Revision = Math.Max(1, competition.Revision) + 1;
                // Each saved record renews its lease, so a session that keeps saving keeps its
                // locks.
                owner.LeaseUntilUtc = DateTime.UtcNow.AddSeconds(20);
                changed++;
            }
            return changed;
        }

        /// <summary>
        /// Reports whether applying the update would change the stored record. Null input counts as
        /// a change, so it never takes the unchanged shortcut.
        /// </summary>
        private static bool ResultUpdateChangesTarget(ParticipantResult target, W6100ResultUpdate update)
        {
            if (target == null || update == null || update.SeriesValues == null) return true;
            if (!(target.SeriesValues ?? new List<decimal>()).SequenceEqual(update.SeriesValues)) return true;
            if (target.HasTotalCorrection != update.HasTotalCorrection) return true;
            // Correction fields are compared only when the update sets a correction; with it off,
            // stored correction values are not compared.
            if (update.HasTotalCorrection)
            {
                decimal sum = update.SeriesValues.Sum();
                if (target.CorrectedTotal != update.CorrectedTotal ||
                    target.CalculatedTotalAtCorrection != sum ||
                    !string.Equals((target.TotalCorrectionReason ?? "").Trim(), (update.TotalCorrectionReason ?? "").Trim(), StringComparison.Ordinal))
                    return true;
            }
            // Notes are compared after trimming, matching the trimmed value that
            // ApplyClientResultUpdates stores.
            if (target.TieDistanceMm != update.TieDistanceMm ||
                target.TieDistanceEntered != update.TieDistanceEntered ||
                target.ManualPriority != update.ManualPriority ||
                !string.Equals((target.Note ?? "").Trim(), (update.Note ?? "").Trim(), StringComparison.Ordinal))
                return true;
            return false;
        }
    }
}
