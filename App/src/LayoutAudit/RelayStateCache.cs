/*
 * Holds the latest account-state snapshot per relay target and merges it with discovered relay
 * targets into model rows. BeginSession clears the cache and returns a generation token.
 * StoreSnapshot accepts snapshots only while a session is open and only with the current token, so
 * late results from an earlier session are dropped. BuildStatuses combines discovered targets, the
 * newest entry per native key and, in explicit modes, archived entries, filtered by mode, then
 * adds placeholder rows when no real row exists. Public methods share one lock, and eviction of
 * the oldest entry caps the cache at 128.
 */
namespace LayoutAudit;

internal sealed class RelayStateCache
{
    /// <summary>
    /// Cap on stored targets; TrimHistory removes one entry when a store pushes the count past it.
    /// </summary>
    private const int HistoryCapacity = 128;
    private readonly object _gate = new();
    private readonly Dictionary<string, CacheEntry> _entries = new(StringComparer.Ordinal);
    private static readonly TimeSpan FreshFor = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Increments per session and tells which session a snapshot belongs to.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Orders stores within a session; it breaks ties between equal timestamps.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// False before the first session and after EndSession; StoreSnapshot ignores everything while
    /// it is false.
    /// </summary>
    private bool _active;

    public const string AnyMode = "*";

    /// <summary>
    /// Clears all state and returns the generation token for the new session.
    /// </summary>
    public long BeginSession()
    {
        lock (_gate)
        {
            _entries.Clear();
            _sequence = 0;
            _active = true;
            // Pre-increment: the first session returns 1, so a caller holding 0 or an older token
            // is rejected by StoreSnapshot.
            return ++_generation;
        }
    }

    /// <summary>
    /// Stops accepting snapshots until the next session begins.
    /// </summary>
    public void EndSession()
    {
        lock (_gate)
        {
            _active = false;
        }
    }

    /// <summary>
    /// baseline must be the token from the BeginSession that is still current. A snapshot with any
    /// other token, or one arriving after EndSession, is discarded silently.
    /// </summary>
    public void StoreSnapshot(long baseline, AtasBridgeRelay.StateSnapshot? snapshot)
    {
        if (snapshot is null || string.IsNullOrWhiteSpace(snapshot.Target))
        {
            return;
        }

        lock (_gate)
        {
            if (!_active || baseline != _generation)
            {
                return;
            }

            // A snapshot older than the cached one for the same target is dropped; an equal
            // timestamp replaces it.
            if (_entries.TryGetValue(snapshot.Target, out var existing) && snapshot.AtUtc < existing.Snapshot.AtUtc)
            {
                return;
            }

            // An existing entry keeps the key, channel and AcceptOrders last applied from
            // discovery. Only a new target derives its key from the snapshot, with AcceptOrders
            // false until discovery sets it.
            var key = existing?.Key ?? ResolveKey(snapshot);
            // The snapshot is copied, so later changes to the caller's object do not reach the
            // cached entry.
            _entries[snapshot.Target] = new CacheEntry
            {
                Snapshot = CloneSnapshot(snapshot),
                Key = key,
                Channel = existing?.Channel ?? DefaultChannel(key),
                AcceptOrders = existing?.AcceptOrders ?? false,
                Sequence = ++_sequence
            };
            // One eviction suffices because each store adds at most one entry.
            TrimHistory();
        }
    }

    /// <summary>
    /// Merges discovered targets with the cached snapshots of the active session.
    /// Results are model data, not UI rows.
    /// </summary>
    public List<AccountSnapshot> BuildStatuses(List<AtasBridgeRelay.RelayTargetInfo> discovered, string requestedMode, DateTime now, bool active)
    {
        lock (_gate)
        {
            var result = new List<AccountSnapshot>();
            var seenTargets = new HashSet<string>(StringComparer.Ordinal);
            var liveSenders = new Dictionary<string, AtasBridgeRelay.RelayTargetInfo>(StringComparer.Ordinal);
            // dz() turns on the live placeholders, ED() the archived one, hY() both. Any other
            // mode starts with neither and lets order-accepting discovered targets switch them on
            // below.
            var includeLiveRows = requestedMode == Resources.Messages.dz() || requestedMode == Resources.Messages.hY();
            var includeArchivedRows = requestedMode == Resources.Messages.ED() || requestedMode == Resources.Messages.hY();
            var explicitMode = IsExplicitMode(requestedMode);
            // A row can only be online when the caller reports activity and a session is open.
            var live = active && _active;

            foreach (var item in discovered ?? [])
            {
                if (item is null || !IsKnownKey(item.Key))
                {
                    continue;
                }
                // Only in non-explicit modes: an order-accepting hy() target enables the archived
                // placeholder, and any other key enables the live ones.
                if (!explicitMode && item.AcceptOrders)
                {
                    if (item.Key == Resources.Messages.hy())
                    {
                        includeArchivedRows = true;
                    }
                    else
                    {
                        includeLiveRows = true;
                    }
                }
                // Native senders are held for the per-key pass; if a key is discovered twice, the
                // last one wins.
                if (IsNativeKey(item.Key))
                {
                    liveSenders[item.Key] = item;
                    continue;
                }
                // Other targets match cache entries by the text after the last IA() in their name.
                // seenTargets keeps the first discovery of each name and stops the archived pass
                // from listing it again.
                var sender = GetSenderName(item.Name);
                if (!string.IsNullOrWhiteSpace(sender) && seenTargets.Add(sender))
                {
                    _entries.TryGetValue(sender, out var existing);
                    // Discovery overwrites the cached key, channel and AcceptOrders, which later
                    // archived rows and StoreSnapshot reuse.
                    ApplyTarget(existing, item);
                    if (IsVisibleInMode(item.Key, requestedMode, item.AcceptOrders))
                    {
                        result.Add(BuildStatus(sender, existing, item.Key, ResolveChannel(item), live && item.Online, item.AcceptOrders, now));
                    }
                }
            }

            // Native senders get one row per key, backed by the newest cached entry.
            foreach (var key in new[] { Resources.Messages.EK(), Resources.Messages.hZ() })
            {
                if (!liveSenders.TryGetValue(key, out var activeSender))
                {
                    continue;
                }

                // Every cached entry with this key is marked seen and updated. The newest by time,
                // then sequence, backs the single row. With no entry, the row gets target hz()+key
                // and no snapshot.
                CacheEntry? terminalState = null;
                foreach (var stored in _entries)
                {
                    if (stored.Value.Key != key)
                    {
                        continue;
                    }
                    seenTargets.Add(stored.Key);
                    ApplyTarget(stored.Value, activeSender);
                    if (terminalState is null || IsNewer(stored.Value, terminalState))
                    {
                        terminalState = stored.Value;
                    }
                }
                if (IsVisibleInMode(key, requestedMode, activeSender.AcceptOrders))
                {
                    result.Add(BuildStatus(terminalState?.Snapshot.Target ?? Resources.Messages.hz() + key, terminalState, key, ResolveChannel(activeSender), live && activeSender.Online, activeSender.AcceptOrders, now));
                }
            }

            // Archived rows are never reported as online.
            var persisted = new List<CacheEntry>(_entries.Values);
            // Newest first, ties by target ordinal, so the pass below meets the freshest entry of
            // each native key first and the order is stable.
            persisted.Sort(static (left, right) =>
            {
                var byTime = right.Snapshot.AtUtc.CompareTo(left.Snapshot.AtUtc);
                return byTime == 0 ? string.CompareOrdinal(left.Snapshot.Target, right.Snapshot.Target) : byTime;
            });
            // Seeded with keys that already have a live row. An archived native entry is listed
            // only when no sender for its key was discovered, and then only the newest one.
            var liveProtocols = new HashSet<string>(liveSenders.Keys, StringComparer.Ordinal);
            foreach (var entry in persisted)
            {
                // Archived rows appear only in explicit modes and only for targets not already
                // listed.
                if (!explicitMode || seenTargets.Contains(entry.Snapshot.Target))
                {
                    continue;
                }
                if (IsNativeKey(entry.Key) && !liveProtocols.Add(entry.Key))
                {
                    continue;
                }

                var canTrade = entry.AcceptOrders;
                if (!IsVisibleInMode(entry.Key, requestedMode, canTrade))
                {
                    continue;
                }
                result.Add(BuildStatus(entry.Snapshot.Target, entry, entry.Key, entry.Channel, false, canTrade, now));
            }

            AddPlaceholders(result, includeLiveRows, includeArchivedRows);
            return result;
        }
    }

    /// <summary>
    /// Returns what follows the last IA(), skipping three characters past its start, or the whole
    /// name when IA() is absent. Null becomes c().
    /// </summary>
    private static string GetSenderName(string name)
    {
        if (name is null)
        {
            return Resources.Messages.c();
        }
        var separator = name.LastIndexOf(Resources.Messages.IA(), StringComparison.Ordinal);
        return separator < 0 ? name : name.Substring(separator + 3);
    }

    private static bool IsKnownKey(string name)
    {
        return name == Resources.Messages.dy() || name == Resources.Messages.hy() || IsNativeKey(name);
    }

    private static bool IsNativeKey(string name)
    {
        return name == Resources.Messages.EK() || name == Resources.Messages.hZ();
    }

    private static bool IsExplicitMode(string name)
    {
        return name == Resources.Messages.dz() || name == Resources.Messages.ED() || name == Resources.Messages.hY();
    }

    /// <summary>
    /// hY() shows everything, dz() everything except the hy() key, ED() only the hy() key. In any
    /// other mode visibility follows acceptOrders.
    /// </summary>
    private static bool IsVisibleInMode(string sender, string requestedMode, bool acceptOrders)
    {
        if (requestedMode == Resources.Messages.hY())
        {
            return true;
        }
        if (requestedMode == Resources.Messages.dz())
        {
            return sender != Resources.Messages.hy();
        }
        if (requestedMode == Resources.Messages.ED())
        {
            return sender == Resources.Messages.hy();
        }
        return acceptOrders;
    }

    /// <summary>
    /// Checked in order: a target starting with Ia() gives EK(), a target equal to IB() gives hZ(),
    /// and otherwise a source starting with Ib() (ignoring case) gives hy(), else dy(). A null
    /// source counts as c().
    /// </summary>
    private static string ResolveKey(AtasBridgeRelay.StateSnapshot snapshot)
    {
        if (snapshot.Target.StartsWith(Resources.Messages.Ia(), StringComparison.Ordinal))
        {
            return Resources.Messages.EK();
        }
        if (snapshot.Target == Resources.Messages.IB())
        {
            return Resources.Messages.hZ();
        }
        if (!(snapshot.Source ?? Resources.Messages.c()).StartsWith(Resources.Messages.Ib(), StringComparison.OrdinalIgnoreCase))
        {
            return Resources.Messages.dy();
        }

        return Resources.Messages.hy();
    }

    /// <summary>
    /// hy() always maps to bc(). Other keys map by source prefix: IC() to bB(), Ic() to By(),
    /// anything else to bG().
    /// </summary>
    private static string ResolveSender(string key, string source)
    {
        if (key == Resources.Messages.hy())
        {
            return Resources.Messages.bc();
        }
        return (source ?? Resources.Messages.c()).StartsWith(Resources.Messages.IC(), StringComparison.OrdinalIgnoreCase)
            ? Resources.Messages.bB()
            : ((source ?? Resources.Messages.c()).StartsWith(Resources.Messages.Ic(), StringComparison.OrdinalIgnoreCase)
                ? Resources.Messages.By()
                : Resources.Messages.bG());
    }

    /// <summary>
    /// EK() and hZ() get their own channels and every other key gets ID(); ResolveChannel falls
    /// back to this only when discovery gave no channel.
    /// </summary>
    private static string DefaultChannel(string key)
    {
        return key == Resources.Messages.EK() ? Resources.Messages.bg() : (key == Resources.Messages.hZ() ? Resources.Messages.bh() : Resources.Messages.ID());
    }

    private static string ResolveChannel(AtasBridgeRelay.RelayTargetInfo item)
    {
        return string.IsNullOrEmpty(item.Channel) ? DefaultChannel(item.Key) : item.Channel;
    }

    /// <summary>
    /// A null entry means the target was never stored, and nothing is created for it.
    /// </summary>
    private static void ApplyTarget(CacheEntry? entry, AtasBridgeRelay.RelayTargetInfo item)
    {
        if (entry is null)
        {
            return;
        }
        entry.Key = item.Key;
        entry.Channel = ResolveChannel(item);
        entry.AcceptOrders = item.AcceptOrders;
    }

    private static AccountSnapshot BuildStatus(string target, CacheEntry? entry, string key, string channel, bool live, bool canTradeWhenArchived, DateTime now)
    {
        var snapshot = entry?.Snapshot;
        // Account figures appear only for a non-hy() key with a positive login and FundsAvailable
        // set. Otherwise balance, equity and free margin come out null.
        var account = key != Resources.Messages.hy() && snapshot?.Login > 0 && snapshot.FundsAvailable;
        // Stale when not live, when the timestamp is unset, in the future or older than 30
        // seconds. Example: AtUtc 35 seconds before now is stale even on an online row.
        var stale = snapshot is not null
            && (!live || snapshot.AtUtc == DateTime.MinValue || snapshot.AtUtc > now || now - snapshot.AtUtc > FreshFor);
        return new AccountSnapshot
        {
            Target = target,
            Sender = ResolveSender(key, snapshot?.Source),
            Channel = channel,
            Online = live,
            AcceptOrders = canTradeWhenArchived,
            HasSnapshot = snapshot is not null,
            Stale = stale,
            SenderPlaceholder = IsNativeKey(key) && snapshot is null,
            ChannelOff = IsNativeKey(key),
            LastUtc = snapshot?.AtUtc,
            Login = snapshot?.Login > 0 ? snapshot.Login : null,
            Server = snapshot?.Server ?? Resources.Messages.c(),
            Company = snapshot?.Company ?? Resources.Messages.c(),
            Currency = snapshot?.Currency ?? Resources.Messages.c(),
            FundsAvailable = account,
            Balance = NullIfEmpty(account ? snapshot!.Balance : 0),
            Equity = NullIfEmpty(account ? snapshot!.Equity : 0),
            MarginFree = NullIfEmpty(account ? snapshot!.MarginFree : 0),
            TradeBlocked = snapshot?.TradeBlocked == true ? true : null,
            TradeBlockedReason = snapshot?.TradeBlockedReason ?? Resources.Messages.c(),
            DryRun = snapshot?.DryRun == true ? true : null
        };
    }

    /// <summary>
    /// Zero, NaN and infinities become null; any other value passes through.
    /// </summary>
    private static double? NullIfEmpty(double value)
    {
        return value == 0 || !double.IsFinite(value) ? null : value;
    }

    /// <summary>
    /// Adds placeholders only when result is empty or every row already has Placeholder set; the
    /// first row without it ends the method.
    /// </summary>
    private static void AddPlaceholders(List<AccountSnapshot> result, bool includeLiveRows, bool includeArchivedRows)
    {
        foreach (var item in result)
        {
            if (!item.Placeholder)
            {
                return;
            }
        }

        if (includeLiveRows)
        {
            result.Add(CreatePlaceholder(Resources.Messages.bB()));
            result.Add(CreatePlaceholder(Resources.Messages.By()));
        }
        if (includeArchivedRows)
        {
            result.Add(CreatePlaceholder(Resources.Messages.bc()));
        }
    }

    /// <summary>
    /// Placeholder rows carry only an Id()-prefixed target, the sender, AcceptOrders true and
    /// SenderPlaceholder, with no snapshot data.
    /// </summary>
    private static AccountSnapshot CreatePlaceholder(string sender)
    {
        return new AccountSnapshot
        {
            Target = Resources.Messages.Id() + sender,
            Sender = sender,
            AcceptOrders = true,
            SenderPlaceholder = true
        };
    }

    /// <summary>
    /// The later timestamp wins; on equal timestamps the later store by Sequence wins.
    /// </summary>
    private static bool IsNewer(CacheEntry a, CacheEntry b)
    {
        var byTime = a.Snapshot.AtUtc.CompareTo(b.Snapshot.AtUtc);
        return byTime > 0 || (byTime == 0 && a.Sequence > b.Sequence);
    }

    /// <summary>
    /// Linear scan for the entry that IsNewer ranks lowest, removed by its target, which is also
    /// its dictionary key.
    /// </summary>
    private void TrimHistory()
    {
        if (_entries.Count <= HistoryCapacity)
        {
            return;
        }

        CacheEntry? oldest = null;
        foreach (var entry in _entries.Values)
        {
            if (oldest is null || IsNewer(oldest, entry))
            {
                oldest = entry;
            }
        }
        _entries.Remove(oldest!.Snapshot.Target);
    }

    /// <summary>
    /// Field-by-field copy into a new instance, detached from the caller's object.
    /// </summary>
    private static AtasBridgeRelay.StateSnapshot CloneSnapshot(AtasBridgeRelay.StateSnapshot s)
    {
        return new AtasBridgeRelay.StateSnapshot
        {
            AtUtc = s.AtUtc,
            Source = s.Source,
            Target = s.Target,
            Login = s.Login,
            Server = s.Server,
            Company = s.Company,
            Currency = s.Currency,
            FundsAvailable = s.FundsAvailable,
            Balance = s.Balance,
            Equity = s.Equity,
            MarginFree = s.MarginFree,
            TradeBlocked = s.TradeBlocked,
            TradeBlockedReason = s.TradeBlockedReason,
            DryRun = s.DryRun
        };
    }

    private sealed class CacheEntry
    {
        /// <summary>
        /// Set on every store; readers dereference it without null checks.
        /// </summary>
        public AtasBridgeRelay.StateSnapshot? Snapshot { get; set; }
        public string? Key { get; set; }
        public string? Channel { get; set; }
        public bool AcceptOrders { get; set; }
        /// <summary>
        /// Value of _sequence at store time, used as the tiebreak in IsNewer.
        /// </summary>
        public long Sequence { get; set; }
    }
}
