using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    /// <summary>
    /// One frame of the W multi-user protocol. It travels as XmlSerializer XML behind a 4-byte
    /// length prefix, so the type and its members stay public.
    /// </summary>
    public class W6100WireMessage
    {
        public string Kind { get; set; }
        public string Protocol { get; set; }
        public string ProductVersion { get; set; }
        public string InstallationId { get; set; }
        public string LicenseId { get; set; }
        public string ComputerName { get; set; }
        public string SessionId { get; set; }
        public string LockKey { get; set; }
        public string Payload { get; set; }
        public bool PayloadProtected { get; set; }
        public string Message { get; set; }
        public long Generation { get; set; }
        public bool Success { get; set; }
        public string Nonce { get; set; }
        public string CorrelationId { get; set; }
        public string ServerId { get; set; }
        public long TimestampUtcTicks { get; set; }
        public int Sequence { get; set; }
        public int RecordRevision { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>
    /// A logged-in workstation or browser at the server.
    /// </summary>
    internal sealed class W6100SessionInfo
    {
        internal string SessionId;
        internal string InstallationId;
        internal string LicenseId;
        internal string ComputerName;
        internal DateTime ConnectedUtc;
        internal DateTime LastSeenUtc;
        internal DateTime LastSaveUtc;
        internal byte[] MessageKey;
        internal int LastSequence;
        internal DateTime RequestWindowUtc;
        internal int RequestsInWindow;
        internal List<string> Notifications = new List<string>();
    }

    /// <summary>
    /// A record lock. The lease runs out unless heartbeats or saves of its session renew it.
    /// </summary>
    internal sealed class W6100LockInfo
    {
        internal string SessionId;
        internal string ComputerName;
        internal DateTime LeaseUntilUtc;
    }

    /// <summary>
    /// One entry of the protected ledger of workstations that ever logged in.
    /// </summary>
    internal sealed class W6100KnownWorkstation
    {
        internal string LicenseId;
        internal string ComputerName;
    }

    /// <summary>
    /// Per-address connection count and HELLO rate window.
    /// </summary>
    internal sealed class W6100IpAdmissionInfo
    {
        internal int ActiveConnections;
        internal int HelloAttempts;
        internal DateTime HelloWindowUtc;
        internal DateTime LastSeenUtc;
    }

    /// <summary>
    /// One participant result sent by a workstation or browser. Read by XmlSerializer and by the
    /// browser's JSON, so it stays public with settable members.
    /// </summary>
    public class W6100ResultUpdate
    {
        public string CompetitionId { get; set; }
        public string ParticipantId { get; set; }
        public int ExpectedRevision { get; set; }
        public List<decimal> SeriesValues { get; set; }
        public bool HasTotalCorrection { get; set; }
        public decimal CorrectedTotal { get; set; }
        public string TotalCorrectionReason { get; set; }
        public decimal TieDistanceMm { get; set; }
        public bool TieDistanceEntered { get; set; }
        public int ManualPriority { get; set; }
        public string Note { get; set; }
    }

    public class W6100ResultUpdateBatch
    {
        public List<W6100ResultUpdate> Updates { get; set; }
        public W6100ResultUpdateBatch() { Updates = new List<W6100ResultUpdate>(); }
    }

    internal sealed class BrowserRequest
    {
        internal string Method;
        internal string Target;
        internal string Remote;
        internal string Body;
        internal Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class BrowserReply
    {
        internal int Status = 200;
        internal string ContentType = "application/json; charset=utf-8";
        internal byte[] Body = new byte[0];
        internal string Cookie;
    }

    internal sealed class BrowserSession
    {
        internal string SessionId;
        internal string Csrf;
    }
}
