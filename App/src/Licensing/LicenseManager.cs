/*
 * Holds the process-wide license state behind one lock and exposes it through getters, a change
 * event, a periodic heartbeat timer and a gate callback for a relay. Instance lazily creates the
 * shared object. AttachRelay hands CheckGate to a relay, so each upstream request makes the
 * manager call Load once and then build a decision from status, enforcement flag and last error.
 * Getters lock _gate, so a reader sees fields as they stood between writes made under that same
 * lock. Signatures are checked against the current public key first and then each legacy key.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using Timer = System.Threading.Timer;
using AtasBridgeRelay;
using LayoutAudit;

namespace Licensing
{
    internal sealed partial class LicenseManager
    {
        /// <summary>
        /// Shared instance created by Instance on first use.
        /// </summary>
        private static LicenseManager _current;
        /// <summary>
        /// Makes WarnIfEnforceDisabled log at most once per process.
        /// </summary>
        private static bool _enforceWarned;
        /// <summary>
        /// Lock object for every instance field the getters read.
        /// </summary>
        private readonly object _gate = new object();

        private LicenseState _file = new LicenseState();
        private PairRecord _blob;
        private TripleRecord _status;
        private int    _daysLeft;
        private string _lastError;
        private Timer  _heartbeat;
        private int    _busy;
        private bool   _loaded;

        private GuardStatus _stateStatus = GuardStatus.Missing;
        private string _stateDetail;
        private bool _clockRollback;
        private IntegrityStatus _integrity = IntegrityStatus.Absent;
        private string _integrityDetail;
        private bool _presenceSent;
        private string _trialNote;

        /// <summary>
        /// Raised through RaiseChanged, which keeps handler exceptions from reaching the caller.
        /// </summary>
        private event Action Changed;

        public LicenseManager()
        {
        }

        /// <summary>
        /// The first call creates the instance; later calls return the same object.
        /// </summary>
        public static LicenseManager Instance()
        {
            return _current ?? (_current = new LicenseManager());
        }

        public void AddChangedHandler(Action handler)
        {
            Changed += handler;
        }

        public void RemoveChangedHandler(Action handler)
        {
            Changed -= handler;
        }

        public TripleRecord GetStatus()
        {
            lock (_gate)
                return _status;
        }

        public PairRecord GetBlob()
        {
            lock (_gate)
                return _blob;
        }

        public int GetDaysLeft()
        {
            lock (_gate)
                return _daysLeft;
        }

        public string GetLastError()
        {
            lock (_gate)
                return _lastError;
        }

        public bool IsRevoked()
        {
            lock (_gate)
                return _file.Revoked;
        }

        public GuardStatus GetStateStatus()
        {
            lock (_gate)
                return _stateStatus;
        }

        public string GetStateDetail()
        {
            lock (_gate)
                return _stateDetail;
        }

        public bool IsClockRollback()
        {
            lock (_gate)
                return _clockRollback;
        }

        public IntegrityStatus GetIntegrity()
        {
            lock (_gate)
                return _integrity;
        }

        public string GetIntegrityDetail()
        {
            lock (_gate)
                return _integrityDetail;
        }

        public long GetSeenServerTimeUtc()
        {
            lock (_gate)
                return _file.SeenServerTimeUtc;
        }

        public long GetRunCount()
        {
            lock (_gate)
                return _file.RunCount;
        }

        public string GetHostIdentity()
        {
            return MachineFingerprint.B();
        }

        public string GetServerBaseUrl()
        {
            return LicenseConfig.GetServerBase();
        }

        public string GetTrialNote()
        {
            lock (_gate)
                return _trialNote;
        }

        /// <summary>
        /// With no stored card key the fL() text is returned. Otherwise the key is passed through
        /// Pair.b first.
        /// </summary>
        public string GetCardKey()
        {
            lock (_gate)
            {
                return string.IsNullOrEmpty(_file.CardKey)
                    ? Resources.Messages.fL()
                    : Pair.b(_file.CardKey);
            }
        }

        /// <summary>
        /// LastHeartbeatUtc holds Unix seconds, and zero or negative means none, giving null. For
        /// example, 3600 becomes one hour after the Unix epoch in UTC.
        /// </summary>
        public DateTime? GetLastHeartbeatUtc()
        {
            lock (_gate)
            {
                if (_file.LastHeartbeatUtc > 0L)
                    return DateTimeOffset.FromUnixTimeSeconds(_file.LastHeartbeatUtc).UtcDateTime;
                return null;
            }
        }

        /// <summary>
        /// The flag is set before the check, so even a thrown exception counts as the one warning.
        /// A log line appears only when the enforcement variable is truthy by IsTruthyFlag, with
        /// the raw value placed between two message texts.
        /// </summary>
        private static void WarnIfEnforceDisabled()
        {
            if (_enforceWarned)
                return;
            _enforceWarned = true;
            try
            {
                string value = Environment.GetEnvironmentVariable(Resources.Messages.Zl());
                if (LicenseConfig.IsTruthyFlag(value))
                    Log.Warn(Resources.Messages.BPG() + value + Resources.Messages.BPg());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The first key that verifies wins. Any exception, including one from parsing a key, ends
        /// the whole search with false, so later keys are then not tried.
        /// </summary>
        private static bool VerifySignature(PairRecord blob, string signature)
        {
            try
            {
                using (ECDsa key = Triple.a(Resources.Messages.vK()))
                {
                    if (Triple.A(blob, signature, key))
                        return true;
                }
                foreach (string legacyKey in PairValue.LegacyPublicKeys)
                {
                    using (ECDsa key = Triple.a(legacyKey))
                    {
                        if (Triple.A(blob, signature, key))
                            return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Only the first successful call creates the timer: first tick after 5 seconds, then every
        /// HeartbeatMinutes (10) minutes. Keeping it in _heartbeat keeps it alive. If creation
        /// throws, _heartbeat stays null and a later call tries again.
        /// </summary>
        public void StartHeartbeat()
        {
            if (_heartbeat != null)
                return;
            try
            {
                _heartbeat = new Timer(OnHeartbeatTick, null, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(LicenseConfig.HeartbeatMinutes));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; the state argument is ignored.
        /// </summary>
        private void OnHeartbeatTick(object state)
        {
            RunHeartbeat();
        }

        /// <summary>
        /// An exception from one handler is swallowed, but it also stops the handlers after it in
        /// the invocation list.
        /// </summary>
        private void RaiseChanged()
        {
            try
            {
                Changed?.Invoke();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads state only while _loaded is false. Status and last error are then read under two
        /// separate locks and combined with the enforcement flag.
        /// </summary>
        public GateDecision CheckGate(string request, string context)
        {
            if (!_loaded)
                Load();
            return BuildDecision(GetStatus(), LicenseConfig.IsEnforced(), GetLastError());
        }

        /// <summary>
        /// A null relay is ignored. Assigning replaces whatever gate the relay already had.
        /// </summary>
        public void AttachRelay(Relay relay)
        {
            if (relay == null)
                return;
            relay.UpstreamGate = new Func<string, string, GateDecision>(CheckGate);
        }

        private sealed class InstallInfo
        {
            public string MachineFingerprint;
            public string AppVersion;
        }
    }
}
