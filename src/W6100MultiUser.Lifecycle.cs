/*
 * Switches this process between the local single-station, server and client network roles, and
 * sends every read and write of the authoritative data set down the path that belongs to the
 * active role. Roles, status text, sessions, record locks, the generation counter and the
 * in-memory server data are shared state, changed under the static gate lock; client connection
 * requests are also serialized through clientRequestGate. Each role change is persisted with
 * SaveSettings, and when that save throws, the previous in-memory fields are restored, or the role
 * drops to Unavailable if the integrity flag is set. Data calls use the client path (wire
 * requests), the server path (in-memory copy plus the disk pair) or the local path (the disk pair
 * alone). Each authoritative write raises generation, which callers use for optimistic save checks
 * and for polling for newer data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SchiesssportManagerW
{
    internal static partial class W6100MultiUser
    {
        /// <summary>
        /// Returns false with a user-facing message on every refusal or failure. Disabling refuses
        /// while workstations are logged in. Enabling first refreshes the license and
        /// authorization, then either refreshes an already running server in place or binds new
        /// listeners and starts the worker threads.
        /// </summary>
        internal static bool SetServerEnabled(bool enabled, out string message)
        {
            // The edition check blocks only enabling, so a station of that edition can still run
            // the disable path.
            if (enabled && W1703EditionConfig.RequiresClientRole)
            {
                message = "W2 kann keine W1-Serverrolle übernehmen.";
                return false;
            }

            if (!enabled)
            {
                lock (gate)
                {
                    // The expiry sweep runs before the count, so only sessions that survive it
                    // keep the server from being switched off.
                    RemoveExpiredSessionsAndLocks(false);
                    if (activeRole == W6100NetworkRole.Server && sessions.Count > 0)
                    {
                        message = "SERVER DARF NICHT ABGESCHALTET WERDEN, SOLANGE ARBEITSPLÄTZE ANGEMELDET SIND.\r\n\r\nEs sind aktuell " + sessions.Count + " Arbeitsplätze angemeldet.";
                        return false;
                    }
                    // These four fields are captured so that a throw from SaveSettings or
                    // StopServer can put the exact prior state back.
                    var previousRole = configuredRole;
                    var previousActiveRole = activeRole;
                    var previousIntegrityFailure = settingsIntegrityFailure;
                    var previousStatusMessage = statusMessage;
                    // shutdownInProgress is raised for the length of the switch and cleared again
                    // on both the success and the failure path.
                    shutdownInProgress = true;
                    try
                    {
                        configuredRole = W6100NetworkRole.Local;
                        settingsIntegrityFailure = false;
                        statusMessage = "Lokaler Einzelplatz";
                        // Settings are saved before StopServer, so if the save throws, the server
                        // is still running and the catch can restore the previous roles without
                        // restarting anything.
                        SaveSettings();
                        StopServer();
                        activeRole = W6100NetworkRole.Local; shutdownInProgress = false;
                    }
                    catch (Exception settingsFailure)
                    {
                        // The flag was cleared before the try, so true here means the failed call
                        // set it again; the server is then stopped anyway and the role becomes
                        // Unavailable, with no return to the old active role.
                        if (settingsIntegrityFailure)
                        {
                            StopServer();
                            configuredRole = previousRole; activeRole = W6100NetworkRole.Unavailable; settingsIntegrityFailure = true; statusMessage = "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe";
                        }
                        else
                        {
                            configuredRole = previousRole; activeRole = previousActiveRole; settingsIntegrityFailure = previousIntegrityFailure; statusMessage = previousStatusMessage;
                        }
                        shutdownInProgress = false;
                        message = "Der Serverbetrieb konnte nicht sicher beendet werden: " + settingsFailure.Message; return false;
                    }
                }
                message = "Serverbetrieb beendet."; return true;
            }

            string ownLicenseId;
            DateTime currentDemoExpiresUtc;
            // A license refresh failure marks the role Unavailable only when Server is the
            // configured role; a station configured as local or client keeps its current state.
            try { W6320ProLicense.Refresh(); }
            catch (Exception licenseFailure)
            {
                message = W6320LicenseText.T("Die W-Lizenz konnte nicht sicher geprüft werden: ") + licenseFailure.Message;
                lock (gate)
                {
                    if (configuredRole == W6100NetworkRole.Server)
                    {
                        activeRole = W6100NetworkRole.Unavailable;
                        statusMessage = message;
                    }
                }
                return false;
            }

            // The license id and demo expiry obtained here are stored with the server state,
            // either on the running server or on the new start.
            if (!TryGetW1NetworkAuthorization(out ownLicenseId, out currentDemoExpiresUtc, out message))
            {
                lock (gate)
                {
                    if (configuredRole == W6100NetworkRole.Server)
                    {
                        activeRole = W6100NetworkRole.Unavailable;
                        statusMessage = message;
                    }
                }
                return false;
            }

            lock (gate)
            {
                // A server that is already running only takes the fresh authorization values and
                // persists the role. Listeners and threads stay as they are, except that a save
                // failure with the integrity flag set stops the server.
                if (activeRole == W6100NetworkRole.Server)
                {
                    activeServerLicenseId = ownLicenseId;
                    activeDemoExpiresUtc = currentDemoExpiresUtc;
                    serverAuthorizationRevoked = false;
                    configuredRole = W6100NetworkRole.Server;
                    settingsIntegrityFailure = false;
                    try { SaveSettings(); }
                    catch (Exception settingsFailure)
                    {
                        if (settingsIntegrityFailure) { StopServer(); activeRole = W6100NetworkRole.Unavailable; statusMessage = "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe"; }
                        message = "Die Serverrolle konnte nicht sicher gespeichert werden: " + settingsFailure.Message; return false;
                    }
                    message = statusMessage; return true;
                }
            }

            // Any client connection is dropped before the listeners are bound, so the process does
            // not keep a client session while it serves.
            DisconnectClient(true);
            try
            {
                lock (gate)
                {
                    stopping = false;
                    shutdownInProgress = false;
                    // Each start gets a new epoch value, which is handed to both worker loops
                    // together with their own listener instances.
                    long startedEpoch = ++serverEpoch;
                    EnsureServerPairingCode();
                    LoadWorkstationLedger();

                    // An empty load is thrown as an exception, so the outer catch stops the
                    // partial start and reports the server as unavailable.
                    serverData = W6100DataSafety.LoadPair(dataFile, sharedFile);
                    if (serverData == null)
                    {
                        throw new InvalidDataException("Der autoritative Server-Datenstand ist leer.");
                    }

                    tcpListener = new TcpListener(System.Net.IPAddress.Any, TcpPort);
                    // The listener binds to every local interface on TcpPort with a backlog of 16
                    // pending connections; discovery uses a UDP socket on DiscoveryPort with
                    // broadcast enabled.
                    tcpListener.Start(16);
                    discoveryListener = new UdpClient(DiscoveryPort)
                    {
                        EnableBroadcast = true
                    };

                    activeRole = W6100NetworkRole.Server;
                    configuredRole = W6100NetworkRole.Server;
                    activeServerLicenseId = ownLicenseId;
                    activeDemoExpiresUtc = currentDemoExpiresUtc;
                    serverAuthorizationRevoked = false;
                    // Generation restarts at the current UTC tick count; Math.Max keeps it at
                    // least 1.
                    settingsIntegrityFailure = false; generation = Math.Max(1, DateTime.UtcNow.Ticks);
                    statusMessage = "SERVER AKTIV · Es sind aktuell 0 Arbeitsplätze angemeldet";
                    SaveSettings();

                    // Locals are captured so that each thread works on the listener created here,
                    // even if StopServer later replaces or clears the fields.
                    var startedTcpListener = tcpListener;
                    var startedDiscoveryListener = discoveryListener;
                    var serverThread = new Thread(() => ServerLoop(startedTcpListener, startedEpoch)) { IsBackground = true, Name = "W6100-TCP-Server" };
                    var discoveryThread = new Thread(() => DiscoveryLoop(startedDiscoveryListener, startedEpoch)) { IsBackground = true, Name = "W6100-Discovery" };
                    serverThread.Start();
                    discoveryThread.Start();
                    // A failure to start browser access does not fail the server start; only
                    // browserStatus records it.
                    try { StartBrowserServerLocked(startedEpoch); }
                    catch (Exception browserStartFailure) { browserStatus = "Browserzugang nicht verfügbar: " + browserStartFailure.Message; }
                }
                message = statusMessage;
                return true;
            }
            catch (Exception ex)
            {
                // StopServer runs first to release whatever was already bound. configuredRole
                // stays Server while the active role is Unavailable, so the configured role does
                // not change when the start fails.
                StopServer();
                lock (gate)
                {
                    configuredRole = W6100NetworkRole.Server; activeRole = W6100NetworkRole.Unavailable; statusMessage = settingsIntegrityFailure ? "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe" : "SERVER NICHT VERFÜGBAR: " + ex.Message;
                    // The role is persisted only when the settings are intact; a second save
                    // failure is appended to the status text instead of being thrown.
                    if (!settingsIntegrityFailure) { try { SaveSettings(); } catch (Exception settingsFailure) { statusMessage += " · Netzwerkrolle konnte nicht gespeichert werden: " + settingsFailure.Message; } }
                    message = statusMessage;
                }
                return false;
            }
        }

        /// <summary>
        /// Monitor locks are reentrant, so the nested ConnectAutomatically call from the core
        /// method can take clientRequestGate again on the same thread.
        /// </summary>
        internal static bool SetClientEnabled(bool enabled, out string message)
        {
            lock (clientRequestGate) { return SetClientEnabledCore(enabled, out message); }
        }
        private static bool SetClientEnabledCore(bool enabled, out string message)
        {
            // Only an edition configured to require the client role may join or leave a server as
            // a workstation.
            if (!W1703EditionConfig.RequiresClientRole)
            {
                message = "Diesen Rechner zuerst über „Mit vorhandener W1 verbinden“ als W2 einrichten.";
                return false;
            }
            // A healthy connection makes enabling a no-op that returns the current status.
            if (enabled && ClientConnectionHealthy)
            {
                message = StatusMessage;
                return true;
            }
            if (!enabled)
            {
                // Disconnecting leaves the station configured as Client with active role
                // Unavailable, so inputs stay blocked until it reconnects.
                DisconnectClient(true);
                lock (gate)
                {
                    var previousRole = configuredRole;
                    var previousIntegrityFailure = settingsIntegrityFailure;
                    var previousStatusMessage = statusMessage;
                    try
                    {
                        configuredRole = W6100NetworkRole.Client;
                        activeRole = W6100NetworkRole.Unavailable;
                        settingsIntegrityFailure = false;
                        statusMessage = "W2 abgemeldet – ohne W1 sind Eingaben gesperrt.";
                        SaveSettings();
                        message = "Vom Server abgemeldet.";
                    }
                    catch (Exception settingsFailure)
                    {
                        configuredRole = previousRole;
                        activeRole = W6100NetworkRole.Unavailable;
                        // The OR keeps both an integrity failure set by the failed save and one
                        // that existed before.
                        settingsIntegrityFailure |= previousIntegrityFailure;
                        statusMessage = settingsIntegrityFailure ? "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe" : previousStatusMessage;
                        message = "Die Abmeldung wurde durchgeführt, aber die Netzwerkrolle konnte nicht sicher gespeichert werden: " + settingsFailure.Message;
                        return false;
                    }
                }
                return true;
            }
            // These license checks are repeated in ConnectAutomaticallyCore, which also runs on
            // its own.
            try { W6320ProLicense.Refresh(); }
            catch (Exception licenseFailure)
            {
                message = W6320LicenseText.T("Die W-Lizenz konnte nicht sicher geprüft werden: ") + licenseFailure.Message;
                lock (gate)
                {
                    if (configuredRole == W6100NetworkRole.Client)
                    {
                        activeRole = W6100NetworkRole.Unavailable;
                        statusMessage = message;
                    }
                }
                return false;
            }
            if (W6320ProLicense.HasIntegrityFailure)
            {
                message = W6320ProLicense.HasIntegrityFailure ? W6320ProLicense.IntegrityFailureMessage : "Pro ist nicht freigeschaltet. Der Mehrplatzbetrieb bleibt gesperrt.";
                lock (gate)
                {
                    if (configuredRole == W6100NetworkRole.Client)
                    {
                        activeRole = W6100NetworkRole.Unavailable;
                        statusMessage = message;
                    }
                }
                return false;
            }
            string serverShutdownMessage;
            // A running local server is switched off through the disable path first; its refusal,
            // for example because of logged-in workstations, becomes this call's result.
            if (IsServer && !SetServerEnabled(false, out serverShutdownMessage))
            {
                message = serverShutdownMessage;
                return false;
            }

            lock (gate)
            {
                // Without a protocol key of exactly 32 bytes, nothing is persisted and no role is
                // changed.
                if (clientProtocolKey == null || clientProtocolKey.Length != 32)
                {
                    message = "Arbeitsplatz-Code fehlt. Bitte den 16-stelligen Code vom Server eingeben.";
                    return false;
                }
            }

            // The client role is persisted with Unavailable before the connection attempt, so a
            // failed attempt still leaves the station configured as a client.
            lock (gate)
            {
                var previousRole = configuredRole;
                var previousActiveRole = activeRole;
                var previousIntegrityFailure = settingsIntegrityFailure;
                var previousStatusMessage = statusMessage;
                try
                {
                    configuredRole = W6100NetworkRole.Client;
                    activeRole = W6100NetworkRole.Unavailable;
                    settingsIntegrityFailure = false;
                    statusMessage = "SERVER WIRD AUTOMATISCH GESUCHT";
                    SaveSettings();
                }
                catch (Exception settingsFailure)
                {
                    configuredRole = previousRole;
                    activeRole = previousActiveRole;
                    settingsIntegrityFailure |= previousIntegrityFailure;
                    statusMessage = settingsIntegrityFailure ? "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe" : previousStatusMessage;
                    message = "Die Clientrolle konnte nicht sicher gespeichert werden: " + settingsFailure.Message;
                    return false;
                }
            }

            return ConnectAutomatically(out message);
        }

        /// <summary>
        /// Public entry that serializes automatic connection attempts with all other client
        /// requests through clientRequestGate.
        /// </summary>
        internal static bool ConnectAutomatically(out string message)
        {
            lock (clientRequestGate) { return ConnectAutomaticallyCore(out message); }
        }
        private static bool ConnectAutomaticallyCore(out string message)
        {
            if (!W1703EditionConfig.RequiresClientRole)
            {
                message = "Eine Verbindung als W2 setzt die Arbeitsplatzrolle W2 voraus.";
                return false;
            }
            try { W6320ProLicense.Refresh(); }
            catch (Exception licenseFailure)
            {
                message = W6320LicenseText.T("Die W-Lizenz konnte nicht sicher geprüft werden: ") + licenseFailure.Message;
                lock (gate)
                {
                    if (configuredRole == W6100NetworkRole.Client)
                    {
                        activeRole = W6100NetworkRole.Unavailable;
                        statusMessage = message;
                    }
                }
                return false;
            }
            if (W6320ProLicense.HasIntegrityFailure)
            {
                message = W6320ProLicense.HasIntegrityFailure ? W6320ProLicense.IntegrityFailureMessage : "Pro ist nicht freigeschaltet. Der Mehrplatzbetrieb bleibt gesperrt.";
                lock (gate)
                {
                    if (configuredRole == W6100NetworkRole.Client)
                    {
                        activeRole = W6100NetworkRole.Unavailable;
                        statusMessage = message;
                    }
                }
                return false;
            }

            // The last known server address is used only when discovery returns nothing; a
            // discovered server always takes precedence.
            var discovered = DiscoverServers(true);
            lock (gate)
            {
                if (discovered.Count == 0 && !string.IsNullOrWhiteSpace(lastServerAddress))
                {
                    discovered.Add(lastServerAddress);
                }
            }
            // Addresses are compared ignoring case, so "PC1" and "pc1" count as one server.
            discovered = discovered
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (discovered.Count == 0)
            {
                lock (gate)
                {
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = "KEIN W-SERVER GEFUNDEN – keine lokale Datenfreigabe";
                    message = statusMessage;
                }
                return false;
            }
            // With two or more distinct addresses, no choice is made; the message lists every
            // address and the role becomes Unavailable.
            if (discovered.Count > 1)
            {
                lock (gate)
                {
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = "MEHRERE W-SERVER GEFUNDEN – eindeutige Auswahl erforderlich";
                    message = statusMessage + ": " + string.Join(", ", discovered.ToArray());
                }
                return false;
            }
            try
            {
                string address = discovered[0];
                string cachedServerId;
                byte[] key;
                lock (gate)
                {
                    // The server id comes from the discovery cache, or else from the last session.
                    // The key is cloned under the lock, so Send works on a copy that later changes
                    // to the field cannot alter.
                    discoveredServerIds.TryGetValue(address, out cachedServerId);
                    if (string.IsNullOrWhiteSpace(cachedServerId)) { cachedServerId = lastServerId; }
                    key = clientProtocolKey == null ? null : (byte[])clientProtocolKey.Clone();
                }
                if (key == null || key.Length != 32) { throw new InvalidOperationException("Arbeitsplatz-Code fehlt."); }
                if (string.IsNullOrWhiteSpace(cachedServerId)) { throw new InvalidOperationException("Serveridentität konnte nicht sicher ermittelt werden."); }
                // The HELLO request carries the expected server id and sequence 0; the same id is
                // also passed to Send.
                var helloRequest = NewMessage("HELLO");
                helloRequest.ServerId = cachedServerId;
                helloRequest.Sequence = 0;
                var response = Send(address, helloRequest, key, cachedServerId);
                if (!response.Success)
                {
                    throw new InvalidOperationException(response.Message);
                }
                // The session key comes from the grant in the response; a rejected grant throws
                // into the catch below before any session state is written.
                byte[] grantedSessionKey = AcceptW1NetworkGrant(response);
                lock (gate)
                {
                    sessionId = response.SessionId;
                    clientSessionKey = grantedSessionKey;
                    // A new session starts at sequence 0 with no lock revisions left over from an
                    // earlier session.
                    requestSequence = 0;
                    clientHeldLockRevisions.Clear();
                    lastServerAddress = address;
                    lastServerId = response.ServerId;
                    serverComputerName = response.ComputerName;
                    generation = response.Generation;
                    activeRole = W6100NetworkRole.Client;
                    configuredRole = W6100NetworkRole.Client;
                    clientLease.MarkVerifiedConnection();
                    statusMessage = "AM SERVER ANGEMELDET · " + address;
                    localNotifications.Add("Am Server " + response.ComputerName + " angemeldet.");
                    SaveSettings();
                    message = statusMessage;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Errors while disconnecting are swallowed, so the failure status below is always
                // set.
                try { if (IsClient) { DisconnectClient(true); } } catch { }
                lock (gate)
                {
                    // The lease is marked disconnected and the session id, session key and held
                    // locks are cleared, so no half-set session remains.
                    clientLease.MarkDisconnected();
                    sessionId = ""; clientSessionKey = null; clientHeldLockRevisions.Clear();
                    activeRole = W6100NetworkRole.Unavailable;
                    statusMessage = settingsIntegrityFailure ? "NETZWERKEINSTELLUNGEN BESCHÄDIGT – keine lokale Datenfreigabe" : "SERVER-ANMELDUNG FEHLGESCHLAGEN – keine lokale Datenfreigabe: " + ex.Message;
                    message = statusMessage;
                }
                // This runs after the gate is released.
                ExpireClientAuthorizationIfNecessary();
                return false;
            }
        }

        /// <summary>
        /// Overload for callers that have no use for the snapshot generation.
        /// </summary>
        internal static AppData LoadAuthoritativeData()
        {
            long snapshotGeneration;
            return LoadAuthoritativeData(out snapshotGeneration);
        }

        /// <summary>
        /// Only an active server reloads; other roles return at once. Example for the generation
        /// bump: generation 100 with a smaller tick count gives 101, so the value always increases
        /// even if the clock runs back.
        /// </summary>
        internal static void ReloadServerDataFromDiskAfterMigration()
        {
            lock (gate)
            {
                if (activeRole != W6100NetworkRole.Server) { return; }
                serverData = W6100DataSafety.LoadPair(dataFile, sharedFile);
                if (serverData == null) { throw new InvalidDataException("Der migrierte Server-Datenstand ist leer."); }
                generation = Math.Max(generation + 1, DateTime.UtcNow.Ticks);
                Broadcast("Ein migrierter Datenstand wurde am Server übernommen.", "");
            }
        }

        // Liefert unter einer gemeinsamen Sperre immer Stammdaten und Ergebnisse des selben autoritativen Datenstands.
        internal static AppData LoadAuthoritativeData(out long snapshotGeneration)
        {
            // ActiveRole is read once, and every branch below decides on this one value.
            W6100NetworkRole role = ActiveRole;
            if (role == W6100NetworkRole.Client)
            {
                // A client never touches the disk; both the data and the generation come from the
                // server's GET_DATA response.
                W6100WireMessage response = ClientRequest("GET_DATA", "", "");
                AppData clientSnapshot = DeserializeData(response.Payload);
                lock (gate)
                {
                    generation = response.Generation;
                    snapshotGeneration = generation;
                }
                return clientSnapshot;
            }

            // The call refuses, rather than reading local files, when the settings are damaged,
            // when a configured client is not connected, or when a configured server is not
            // running.
            if (settingsIntegrityFailure || configuredRole == W6100NetworkRole.Client || (configuredRole == W6100NetworkRole.Server && role != W6100NetworkRole.Server))
            {
                throw new InvalidOperationException(StatusMessage + ". W verwendet bewusst keine lokale Ausweich-Datenbank.");
            }

            AppData result;
            if (role == W6100NetworkRole.Server)
            {
                lock (gate)
                {
                    EnsureServerDataLoaded();
                    snapshotGeneration = generation;
                    result = CloneData(serverData);
                }
            }
            else
            {
                // In local mode the disk pair is read outside the gate. The generation is set
                // lazily to the tick count when it is still below 1.
                AppData loadedData = W6100DataSafety.LoadPair(dataFile, sharedFile);
                lock (gate)
                {
                    if (generation < 1)
                    {
                        generation = Math.Max(1, DateTime.UtcNow.Ticks);
                    }
                    snapshotGeneration = generation;
                }
                return loadedData;
            }
            return result;
        }

        /// <summary>
        /// The generation this station last knew is used as the expected value for the optimistic
        /// check.
        /// </summary>
        internal static AppData SaveAuthoritativeData(AppData incoming)
        {
            return SaveAuthoritativeData(incoming, KnownGeneration);
        }

        internal static AppData SaveAuthoritativeData(AppData incoming, long expectedGeneration)
        {
            if (incoming == null)
            {
                throw new ArgumentNullException("incoming");
            }

            W6100NetworkRole role = ActiveRole;
            if (role == W6100NetworkRole.Client)
            {
                // Clientseitig werden nur geänderte Ergebnisdatensätze übertragen; Stammdaten-Tabellen werden dadurch nicht als lokaler Datenstand überschrieben.
                W6100ResultUpdateBatch batch = BuildClientResultUpdateBatch(incoming);
                // An empty batch is refused before any request is sent.
                if (batch.Updates.Count == 0)
                { throw new InvalidOperationException("Es liegt kein geänderter, am Server gesperrter Ergebnisdatensatz vor."); }
                W6100WireMessage response = ClientRequest("SAVE_RESULTS", "", SerializeResultBatch(batch));
                AppData mergedSnapshot = DeserializeData(response.Payload);
                lock (gate)
                {
                    generation = response.Generation;
                    // Lock revisions are updated from the merged snapshot the server returned,
                    // under the same lock as the new generation.
                    UpdateClientLockRevisions(mergedSnapshot);
                }
                return mergedSnapshot;
            }
            if (settingsIntegrityFailure || configuredRole == W6100NetworkRole.Client || (configuredRole == W6100NetworkRole.Server && role != W6100NetworkRole.Server)) { throw new InvalidOperationException(StatusMessage + ". Speichern in eine lokale Ausweich-Datenbank ist gesperrt."); }
            lock (gate)
            {
                if (role == W6100NetworkRole.Server)
                {
                    EnsureServerDataLoaded();
                    // Optimistic check: a caller that read generation 500 is refused once another
                    // save has raised the value to 501, and nothing is written.
                    if (expectedGeneration != generation)
                    {
                        throw new InvalidOperationException(
                            "Der Server-Datenstand wurde inzwischen an einem Arbeitsplatz geändert. Ihre lokale Änderung wurde nicht gespeichert. Bitte den aktuellen Serverstand übernehmen und die Eingabe wiederholen.");
                    }
                    // A CloneData copy, not the caller's object, is saved and becomes serverData.
                    // serverData is replaced only after SavePair returns, so a failed write leaves
                    // the in-memory state unchanged. The local branch has no generation check.
                    AppData preparedServerData = CloneData(incoming);
                    W6100DataSafety.SavePair(preparedServerData, dataFile, sharedFile);
                    serverData = preparedServerData;
                }
                else
                {
                    W6100DataSafety.SavePair(incoming, dataFile, sharedFile);
                }
                generation = Math.Max(generation + 1, DateTime.UtcNow.Ticks);
                if (role == W6100NetworkRole.Server)
                {
                    Broadcast("Datenstand wurde am Server aktualisiert.", "");
                }
                // A server returns a fresh CloneData of the stored state; a local station returns
                // the caller's own object.
                return role == W6100NetworkRole.Server ? CloneData(serverData) : incoming;
            }
        }

        // Stammdaten gehören nur dem autoritativen Server/Einzelplatz. Arbeitsplätze blockieren hier vor dem Schreiben.
        internal static void SaveSharedDataSections(AppData incoming)
        {
            if (incoming == null)
            {
                throw new ArgumentNullException("incoming");
            }
            // The incoming object is copied before the lock is taken, so the target below receives
            // sections from this copy and not from the caller's object.
            AppData import = CloneData(incoming);
            lock (gate)
            {
                // The same refusal rules as for loading apply here, but they read the activeRole
                // field under the lock.
                if (settingsIntegrityFailure || configuredRole == W6100NetworkRole.Client || (configuredRole == W6100NetworkRole.Server && activeRole != W6100NetworkRole.Server))
                {
                    throw new InvalidOperationException(StatusMessage + ". Stammdaten werden nicht in eine lokale Ausweich-Datenbank geschrieben.");
                }
                AppData target;
                // The target starts from the current authoritative state, and only the eight
                // sections below are replaced, so results and any other fields of the target are
                // kept.
                if (IsServer)
                {
                    EnsureServerDataLoaded();
                    target = CloneData(serverData);
                }
                else
                {
                    target = W6100DataSafety.LoadPair(dataFile, sharedFile);
                }
                target.Clubs = import.Clubs;
                target.Members = import.Members;
                target.CustomDisciplines = import.CustomDisciplines;
                target.Organizations = import.Organizations;
                target.Memberships = import.Memberships;
                target.ClubDirectory = import.ClubDirectory;
                target.DemoGroups = import.DemoGroups;
                target.Settings = import.Settings;
                W6100DataSafety.SavePair(target, dataFile, sharedFile);
                // serverData is swapped in only after a successful SavePair; before that, the copy
                // being edited is separate from it.
                if (IsServer) { serverData = target; }
                generation = Math.Max(generation + 1, DateTime.UtcNow.Ticks);
                if (IsServer) { Broadcast("Stammdaten wurden am Server aktualisiert.", ""); }
            }
        }

        internal static bool TryGetNewerData(long knownGeneration, out AppData result)
        {
            result = null;
            // False without any request for a local station, or when the known generation is not
            // newer than the caller's. Load errors are swallowed and also give false.
            if ((!IsClient && !IsServer) || KnownGeneration <= knownGeneration)
            {
                return false;
            }
            try
            {
                result = LoadAuthoritativeData();
                return result != null;
            }
            catch
            {
                return false;
            }
        }

        internal static bool TryAcquireParticipantLock(string competitionId, string participantId, out string message)
        {
            message = "";
            // A blank key from ParticipantLockKey counts as an invalid record.
            string key = ParticipantLockKey(competitionId, participantId);
            if (string.IsNullOrWhiteSpace(key))
            {
                message = "Ungültiger Teilnehmerdatensatz.";
                return false;
            }
            // A configured but disconnected client refuses instead of falling back to local
            // locking.
            if (ClientModeSelected && !IsClient)
            {
                message = StatusMessage + ". Der Datensatz bleibt unverändert; W verwendet keine lokale Ausweich-Datenbank.";
                return false;
            }
            if (IsClient)
            {
                var response = ClientRequest("LOCK", key, "");
                // The revision the server returned is stored for this key only when the lock was
                // granted.
                if (response.Success) { lock (gate) { clientHeldLockRevisions[key] = response.RecordRevision; } }
                message = response.Message;
                return response.Success;
            }
            if (IsServer)
            {
                lock (gate)
                {
                    int lockedRevision;
                    // On the server the key is validated first, and the lock is then held under
                    // the fixed session id SERVER-LOKAL.
                    if (!TryValidateParticipantLockKey(key, out lockedRevision, out message)) { return false; }
                    return AcquireLock(key, "SERVER-LOKAL", ComputerName + " (SERVER)", out message);
                }
            }
            // A local station always succeeds, because there is no one else to lock against.
            message = "Einzelplatz – keine Datensatzsperre erforderlich.";
            return true;
        }

        internal static void ReleaseParticipantLock(string competitionId, string participantId)
        {
            string key = ParticipantLockKey(competitionId, participantId);
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }
            try
            {
                // The local revision entry is removed only after the UNLOCK request returns; if
                // the request throws, the entry stays.
                if (IsClient)
                {
                    ClientRequest("UNLOCK", key, "");
                    lock (gate) { clientHeldLockRevisions.Remove(key); }
                }
                else if (IsServer)
                {
                    lock (gate)
                    {
                        W6100LockInfo lockInfo;
                        // The server removes only its own SERVER-LOKAL lock, so a lock held by a
                        // workstation under the same key stays in place.
                        if (recordLocks.TryGetValue(key, out lockInfo) && lockInfo.SessionId == "SERVER-LOKAL")
                        {
                            recordLocks.Remove(key);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        internal static string[] CurrentSystemMembers()
        {
            if (IsClient)
            {
                try
                {
                    // A null payload is treated as empty, which gives an empty array. Lines are
                    // separated by newlines, and empty lines are dropped.
                    string payload = ClientRequest("GET_MEMBERS", "", "").Payload ?? "";
return payload.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch
                {
                    // If the request fails, a fallback list with the server name (or last
                    // address), this computer and the current status is returned.
                    return new string[]
                    {
                        "SERVER: " + (string.IsNullOrWhiteSpace(serverComputerName) ? lastServerAddress : serverComputerName),
                        "Dieser Arbeitsplatz: " + ComputerName,
                        StatusMessage
                    };
                }
            }
            lock (gate)
            {
                RemoveExpiredSessionsAndLocks(false);
                var lines = new List<string>();
                if (activeRole == W6100NetworkRole.Server)
                {
                    lines.Add("SERVER: " + ComputerName);
                    // Workstations are listed in order of computer name.
                    lines.AddRange(sessions.Values.OrderBy(x => x.ComputerName).Select(x => "Arbeitsplatz: " + x.ComputerName));
                }
                else
                {
                    lines.Add(StatusMessage);
                }
                return lines.ToArray();
            }
        }

        internal static string[] TakeNotifications()
        {
            lock (gate)
            {
                // Copying and clearing under one lock ensures that each notification is handed out
                // once only.
                string[] result = localNotifications.ToArray();
                localNotifications.Clear();
                return result;
            }
        }

        internal static bool CanCloseApplication(out string message)
        {
            lock (gate)
            {
                RemoveExpiredSessionsAndLocks(false);
                // Uses the same expiry sweep and session rule as disabling the server.
                if (activeRole == W6100NetworkRole.Server && sessions.Count > 0)
                {
                    message = "SERVER AKTIV, SERVER DARF NICHT ABGESCHALTET WERDEN, SOLANGE ARBEITSPLÄTZE ANGEMELDET SIND" + Environment.NewLine + Environment.NewLine + "Es sind aktuell " + sessions.Count + " Arbeitsplätze angemeldet.";
                    return false;
                }
                message = "";
                return true;
            }
        }

        internal static void SendPleaseLogoutNotice()
        {
            lock (gate)
            {
                // The broadcast is sent under the gate.
                Broadcast("SERVER-HINWEIS: Bitte Arbeit speichern und am Server abmelden.", "");
            }
        }

        internal static void ShutdownCleanly()
        {
            bool clean = false;
            if (IsClient)
            {
                // A client only disconnects; its clean shutdown cannot be refused.
                DisconnectClient(true);
                clean = true;
            }
            else if (IsServer)
            {
                lock (gate)
                {
                    RemoveExpiredSessionsAndLocks(false);
                    // Sessions are checked again, so a workstation that logged in after
                    // CanCloseApplication returned still blocks the shutdown.
                    if (sessions.Count > 0)
                    {
                        throw new InvalidOperationException("Der W-Server kann nicht beendet werden, weil inzwischen wieder Arbeitsplätze angemeldet sind.");
                    }
                    shutdownInProgress = true;
                    try
                    {
                        EnsureServerDataLoaded();
                        AppData snapshotData = CloneData(serverData);
                        // The closing snapshot goes into a subfolder next to dataFile. StopServer
                        // runs only after the snapshot has been created, so a snapshot failure
                        // leaves the server running.
                        string snapshotDirectory = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(dataFile), "Server-Abschluss-Sicherungen");
                        W6100DataSafety.CreateVerifiedMergedSnapshot(snapshotData, snapshotDirectory, "W-Server-Abschluss");
                        StopServer();
                        clean = true;
                    }
                    catch
                    {
                        // On failure the flag is reset and the exception is rethrown, so the timer
                        // and mutex below are left untouched.
                        shutdownInProgress = false;
                        throw;
                    }
                }
            }
            else
            {
                clean = true;
            }
            if (clean)
            {
                // The timer is disposed and the lifetime mutex released only after a clean
                // shutdown; the timer field is set to null, so repeating this step does no harm.
                lock (gate)
                {
                    if (maintenanceTimer != null) { maintenanceTimer.Dispose(); maintenanceTimer = null; }
                    ReleaseNetworkStateLifetimeMutex();
                }
            }
        }
    }
}
