using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using AtasBridgeRelay;
using LayoutAudit;

namespace Licensing
{
    internal sealed partial class LicenseManager
    {
        /// <summary>
        /// A server time this many seconds ahead of the local clock counts as a clock set back.
        /// </summary>
        private const long ClockSkewSeconds = 300;
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Loads on the first call; later calls do nothing.
        /// </summary>
        public void K()
        {
            if (!_loaded)
                Load();
        }

        /// <summary>
        /// Reads the saved state, checks its guard and decides the status, counts this run and saves.
        /// Runs once; it makes no request, so the relay's gate may call it.
        /// </summary>
        public void Load()
        {
            lock (_gate)
            {
                if (_loaded)
                    return;
                _loaded = true;
                ReadAndEvaluate();
                _file.RunCount++;
                if (_file.FirstRunUtc <= 0L)
                    _file.FirstRunUtc = Now();
                Save();
            }
            WarnIfEnforceDisabled();
            RaiseChanged();
        }

        /// <summary>
        /// Reads the saved state again and decides the status anew.
        /// </summary>
        public void Refresh()
        {
            K();
            lock (_gate)
                ReadAndEvaluate();
            RaiseChanged();
        }

        public bool A(string key, out string message)
        {
            return Activate(key, out message);
        }

        /// <summary>
        /// Sends the key and machine code to the server. Only a blob whose signature verifies is
        /// kept; a refusal or an unverifiable answer changes nothing but the last error.
        /// </summary>
        public bool Activate(string key, out string message)
        {
            K();
            string cardKey = Pair.b(key);
            if (string.IsNullOrEmpty(cardKey))
            {
                message = Resources.Messages.KeyMissing();
                return false;
            }
            Reply reply;
            bool ok = Post(Resources.Messages.LicenseActivatePath(), new { CardKey = cardKey, MachineFingerprint = MachineFingerprint.B(), AppVersion = AppVersion() }, out reply, out message)
                && Accept(reply, cardKey, out message);
            if (!ok)
            {
                lock (_gate)
                    _lastError = message;
            }
            RaiseChanged();
            return ok;
        }

        /// <summary>
        /// Timer work, one run at a time: a heartbeat for a held card key (recording server time
        /// and revocation), otherwise an online trial attempt as TrialPolicy allows.
        /// </summary>
        public void RunHeartbeat()
        {
            if (Interlocked.Exchange(ref _busy, 1) == 1)
                return;
            try
            {
                K();
                string cardKey, token;
                lock (_gate)
                {
                    cardKey = _file.CardKey;
                    token = _file.Token;
                }
                if (string.IsNullOrEmpty(cardKey))
                {
                    TryOnlineTrial();
                    return;
                }
                Reply reply;
                string message;
                bool ok = Post(Resources.Messages.LicenseHeartbeatPath(), new { CardKey = cardKey, Token = token, MachineFingerprint = MachineFingerprint.B() }, out reply, out message);
                lock (_gate)
                {
                    if (ok)
                    {
                        _file.LastHeartbeatUtc = Now();
                        _file.SeenServerTimeUtc = Math.Max(_file.SeenServerTimeUtc, reply.ServerTime);
                        if (reply.Revoked)
                        {
                            _file.Revoked = true;
                            _file.RevokeReason = reply.Reason;
                        }
                        Evaluate();
                        Save();
                    }
                    else
                    {
                        _lastError = message;
                    }
                }
                RaiseChanged();
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _busy, 0);
            }
        }

        /// <summary>
        /// NEW_ORDER passes only while Licensed or Trial. Every other status blocks it, with the
        /// status as the code and the last error as the reason (the relay fills in its own text for
        /// a blank one). Enforcement is always on (LicenseConfig.IsEnforced), so enforced opens
        /// nothing.
        /// </summary>
        public GateDecision BuildDecision(TripleRecord status, bool enforced, string lastError)
        {
            if (status == TripleRecord.Licensed || status == TripleRecord.Trial)
                return GateDecision.Pass();
            return GateDecision.Block(status.ToString(), lastError);
        }

        /// <summary>
        /// The status, followed by the last error after the separator the main window cuts at.
        /// </summary>
        public string j()
        {
            lock (_gate)
                return string.IsNullOrEmpty(_lastError) ? _status.ToString() : _status.ToString() + Resources.Messages.If() + _lastError;
        }

        /// <summary>
        /// Asks for a trial at most as often as TrialPolicy allows. The try is saved before the
        /// request, so a failing or killed request still counts; a TRIAL_USED answer ends trials.
        /// </summary>
        private void TryOnlineTrial()
        {
            long now = Now();
            TrialState trial = TrialPolicy.LoadState();
            if (!TrialPolicy.CanAttemptTrial(trial, now))
                return;
            trial = trial ?? new TrialState();
            trial.LastTryUtc = now;
            trial.Attempts++;
            TrialPolicy.SaveState(trial);
            Reply reply;
            string message;
            bool ok = Post(Resources.Messages.LicenseTrialPath(), new InstallInfo { MachineFingerprint = MachineFingerprint.B(), AppVersion = AppVersion() }, out reply, out message)
                && Accept(reply, null, out message);
            if (!ok)
            {
                trial.LastError = message;
                if (reply != null && reply.Code == TrialPolicy.FinalUsed)
                    trial.Final = Resources.Messages.Bbn();
                TrialPolicy.SaveState(trial);
            }
            lock (_gate)
                _trialNote = message;
            RaiseChanged();
        }

        /// <summary>
        /// Keeps a server answer only when its blob parses and its signature verifies; the state is
        /// then the server's, so its guard is sealed afresh.
        /// </summary>
        private bool Accept(Reply reply, string cardKey, out string message)
        {
            bool verified;
            try
            {
                verified = VerifySignature(PairRecord.Parse(reply.Blob), reply.Sig);
            }
            catch
            {
                verified = false;
            }
            if (!verified)
            {
                message = Resources.Messages.LicenseSignatureInvalid();
                return false;
            }
            lock (_gate)
            {
                _file.CardKey = cardKey ?? _file.CardKey;
                _file.BlobJson = reply.Blob;
                _file.Signature = reply.Sig;
                _file.Token = reply.Token;
                _file.TokenExpireAt = reply.TokenExpireAt;
                _file.Revoked = false;
                _file.RevokeReason = null;
                _file.SeenServerTimeUtc = Math.Max(_file.SeenServerTimeUtc, reply.ServerTime);
                _stateStatus = GuardStatus.Ok;
                _stateDetail = null;
                Evaluate();
                Save();
                message = j();
                return _status == TripleRecord.Licensed || _status == TripleRecord.Trial;
            }
        }

        /// <summary>
        /// Caller holds _gate. A file that is absent or unreadable gives a fresh state.
        /// </summary>
        private void ReadAndEvaluate()
        {
            _file = ReadState() ?? new LicenseState();
            _stateStatus = LicenseStateStore.LoadStatus(_file, out _stateDetail);
            Evaluate();
        }

        /// <summary>
        /// Caller holds _gate. In order: a guard that does not match or cannot be read is not
        /// trusted; then revocation; no blob is unlicensed; a blob must verify, be for this machine,
        /// not come with a clock set back before the last server time, and not be expired.
        /// </summary>
        private void Evaluate()
        {
            long now = Now();
            PairRecord blob = null;
            _blob = null;
            _daysLeft = 0;
            _clockRollback = _file.SeenServerTimeUtc > now + ClockSkewSeconds;
            if (_stateStatus == GuardStatus.Mismatch || _stateStatus == GuardStatus.Unreadable)
                SetStatus(TripleRecord.Invalid, _stateDetail);
            else if (_file.Revoked)
                SetStatus(TripleRecord.Revoked, _file.RevokeReason);
            else if (string.IsNullOrEmpty(_file.BlobJson))
                SetStatus(TripleRecord.Unlicensed, null);
            else if (!TryParseVerified(_file.BlobJson, _file.Signature, out blob))
                SetStatus(TripleRecord.Invalid, Resources.Messages.LicenseSignatureInvalid());
            else if (!string.Equals(blob.Machine, MachineFingerprint.B(), StringComparison.Ordinal))
                SetStatus(TripleRecord.Invalid, Resources.Messages.LicenseMachineMismatch());
            else if (_clockRollback)
                SetStatus(TripleRecord.ClockRollbackDetected, null);
            else if (blob.ExpireAt <= now)
                SetStatus(TripleRecord.Expired, null);
            else
            {
                _blob = blob;
                _daysLeft = (int)((blob.ExpireAt - now) / 86400L);
                SetStatus(blob.Trial ? TripleRecord.Trial : TripleRecord.Licensed, null);
            }
        }

        private void SetStatus(TripleRecord status, string error)
        {
            _status = status;
            _lastError = error;
        }

        private static bool TryParseVerified(string json, string signature, out PairRecord blob)
        {
            try
            {
                blob = PairRecord.Parse(json);
                return VerifySignature(blob, signature);
            }
            catch
            {
                blob = null;
                return false;
            }
        }

        /// <summary>
        /// Caller holds _gate. A state that is not trusted is never saved, so its guard is not
        /// sealed over it. Failures are swallowed.
        /// </summary>
        private void Save()
        {
            if (_stateStatus == GuardStatus.Mismatch || _stateStatus == GuardStatus.Unreadable)
                return;
            LicenseStateStore.SaveGuard(_file);
            try
            {
                Directory.CreateDirectory(LicenseConfig.GetDataDirectory());
                File.WriteAllText(GetStatePath(), JsonSerializer.Serialize(_file, JsonOptions));
            }
            catch
            {
            }
        }

        private static LicenseState ReadState()
        {
            try
            {
                string path = GetStatePath();
                return File.Exists(path) ? JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(path), JsonOptions) : null;
            }
            catch
            {
                return null;
            }
        }

        internal static string GetStatePath()
        {
            return Path.Combine(LicenseConfig.GetDataDirectory(), Resources.Messages.LicenseStateFileName());
        }

        /// <summary>
        /// POSTs the body as JSON to the server base and path. Any answer but a success carrying no
        /// error is a refusal: false, with the status code and the server's error (or its body).
        /// </summary>
        private static bool Post(string path, object body, out Reply reply, out string message)
        {
            reply = null;
            message = null;
            try
            {
                using (StringContent content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8))
                using (HttpResponseMessage response = Http.PostAsync(LicenseConfig.GetServerBase() + "/" + path, content).GetAwaiter().GetResult())
                {
                    string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    try
                    {
                        reply = JsonSerializer.Deserialize<Reply>(text, JsonOptions);
                    }
                    catch
                    {
                        reply = null;
                    }
                    if (response.IsSuccessStatusCode && reply != null && string.IsNullOrEmpty(reply.Error))
                        return true;
                    message = Resources.Messages.ActivationErrorPrefix() + ((int)response.StatusCode).ToString() + Resources.Messages.ad()
                        + (reply == null || string.IsNullOrEmpty(reply.Error) ? text : reply.Error);
                    return false;
                }
            }
            catch (Exception ex)
            {
                message = Resources.Messages.ActivationErrorPrefix() + ex.Message;
                return false;
            }
        }

        private static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        private static string AppVersion()
        {
            return typeof(LicenseManager).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// What the server answers. Error (with Code) is set on a refusal; Blob and Sig carry a
        /// licence or trial.
        /// </summary>
        private sealed class Reply
        {
            public string Error;
            public string Code;
            public string Blob;
            public string Sig;
            public string Token;
            public long TokenExpireAt;
            public long ServerTime;
            public bool Revoked;
            public string Reason;
        }
    }
}
