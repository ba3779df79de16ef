/*
 * Checks parent unlock codes against the child's key and starts a timed session that turns the
 * server's Lock verdict for that child into Allowed or Warn. Repeated wrong codes lead to lockouts
 * that grow longer each time. Sessions and lockouts count down only by the monotonic awake time
 * passed in, and every public entry point first runs that countdown under one lock. Spent codes,
 * failure counts, the running session and the claims not yet settled with the server are loaded
 * from the store at construction and written back after changes.
 */
using System.Text.Json.Serialization;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

public sealed class ParentUnlock
{
    public const string SessionReason = "PARENT_SESSION";

    /// <summary>
    /// Wrong codes allowed before a lockout; the count starts again after each lockout.
    /// </summary>
    private const int AttemptsPerRound = 5;
    /// <summary>
    /// First lockout length; each further lockout doubles it up to MaxLockoutSeconds, giving 300,
    /// 600, 1200, 2400, then 3600 seconds.
    /// </summary>
    private const int BaseLockoutSeconds = 300;
    private const int MaxLockoutSeconds = 3600;
    // In the last minute of a window the next window's code is accepted too,
    // so a clock slightly behind the one that made the code still works.
    private const int NextWindowToleranceSeconds = 60;
    /// <summary>
    /// Cap on claims kept for the server; past it the oldest are dropped.
    /// </summary>
    private const int MaxPendingClaims = 20;

    private readonly IUnlockKeyStore _keys;
    private readonly IUnlockStateStore _store;
    private readonly TrustedClock _clock;
    /// <summary>
    /// Sessions with at most this many seconds left are reported as Warn instead of Allowed.
    /// </summary>
    private readonly long _warnSeconds;
    private static readonly TimeSpan SaveInterval = TimeSpan.FromSeconds(15);
    private readonly object _gate = new();

    /// <summary>
    /// Entries of the form window:minutes:child, so the same code cannot be accepted twice.
    /// </summary>
    private List<string> _used;
    private int _failedInRound;
    /// <summary>
    /// Number of lockouts since the last accepted code; it is the doubling exponent.
    /// </summary>
    private int _level;
    private TimeSpan _lockout;
    private TimeSpan _session;
    private DateTimeOffset? _sessionStartedAt;
    private Guid? _sessionChild;
    private string? _sessionClaimId;
    private List<PendingClaim> _claims;

    /// <summary>
    /// Null until the first countdown, so the first call only records a baseline and counts no
    /// time.
    /// </summary>
    private TimeSpan? _lastAwake;
    /// <summary>
    /// Awake time of the last successful save, used to space out periodic saves.
    /// </summary>
    private TimeSpan _lastSavedAwake;

    public ParentUnlock(IUnlockKeyStore keys, IUnlockStateStore store, TrustedClock clock,
        long warnSeconds = 600)
    {
        _keys = keys;
        _store = store;
        _clock = clock;
        _warnSeconds = warnSeconds;
        var saved = store.Load();
        _used = saved.UsedCodes.ToList();
        _failedInRound = saved.FailedInRound;
        _level = saved.LockoutLevel;
        // Negative saved values are clamped to zero.
        _lockout = TimeSpan.FromSeconds(Math.Max(0, saved.LockoutRemainingSeconds));
        _session = TimeSpan.FromSeconds(Math.Max(0, saved.SessionRemainingSeconds));
        // Session details are restored only when time is left, so an expired session loads with no
        // child or claim.
        _sessionStartedAt = _session > TimeSpan.Zero ? saved.SessionStartedAt : null;
        _sessionChild = _session > TimeSpan.Zero ? saved.SessionChildId : null;
        _sessionClaimId = _session > TimeSpan.Zero ? saved.SessionClaimId : null;
        // A missing claim list loads as empty.
        _claims = (saved.PendingClaims ?? []).ToList();
    }

    public bool HasKey(Guid childId) => _keys.Load(childId) is not null;

    public Guid? SessionChildId
    {
        get { lock (_gate) return _session > TimeSpan.Zero ? _sessionChild : null; }
    }

    public bool SessionActive
    {
        get { lock (_gate) return _session > TimeSpan.Zero; }
    }

    public TimeSpan SessionRemaining
    {
        get { lock (_gate) return _session; }
    }

    public TimeSpan LockoutRemaining
    {
        get { lock (_gate) return _lockout; }
    }

    public void Tick(TimeSpan awake)
    {
        lock (_gate) TickCore(awake);
    }

    /// <summary>Count down by monotonic awake time only — re-setting the wall
    /// clock cannot extend a session. Savings are coalesced; an expiry is
    /// always saved.</summary>
    private void TickCore(TimeSpan awake)
    {
        // A null baseline, or an awake time that is smaller or equal, gives zero, so time never
        // runs backwards.
        var delta = awake > _lastAwake ? awake - _lastAwake.Value : TimeSpan.Zero;
        _lastAwake = awake;
        if (delta == TimeSpan.Zero)
        {
            return;
        }

        // The property takes _gate again, which the lock allows on the same thread.
        var wasActive = SessionActive;
        bool lockoutRunning = _lockout > TimeSpan.Zero;
        _lockout = Max0(_lockout - delta);
        _session = Max0(_session - delta);
        // Clearing the details here keeps them null whenever no session runs.
        if (!SessionActive)
        {
            _sessionStartedAt = null;
            _sessionChild = null;
            _sessionClaimId = null;
        }

        // && binds tighter than ||, so this is true when a session just ended or a running lockout
        // just reached zero.
        bool changedNow = wasActive && !SessionActive || lockoutRunning && _lockout == TimeSpan.Zero;

        // Saves only while something was counting down, at most every SaveInterval unless
        // something just ended. Example: ticking once a second during a session saves about every
        // 15 seconds, plus once at expiry.
        if ((wasActive || lockoutRunning)
            && (changedNow || awake - _lastSavedAwake >= SaveInterval))
        {
            Save(awake);
        }
    }

    public UnlockResult TryUnlock(string typed, DateTimeOffset wall, TimeSpan awake, Guid? childId)
    {
        lock (_gate) return TryUnlockCore(typed, wall, awake, childId);
    }

    private UnlockResult TryUnlockCore(string typed, DateTimeOffset wall, TimeSpan awake, Guid? childAtConsole)
    {
        // Brings the countdown up to date first, so a lockout that has just run out no longer
        // blocks this attempt.
        TickCore(awake);

        if (childAtConsole is not { } childId)
        {
            return new UnlockResult(UnlockStatus.NoChild, 0, 0, 0);
        }
        if (_keys.Load(childId) is not { } key)
        {
            return new UnlockResult(UnlockStatus.Unavailable, 0, 0, 0);
        }
        if (ParentUnlockCode.Normalize(typed) is not { } code)
        {
            return new UnlockResult(UnlockStatus.Malformed, 0, 0, 0);
        }
        // Checked after the child and format checks, so an entry rejected by those costs no
        // attempt.
        if (_lockout > TimeSpan.Zero)
        {
            return Throttled();
        }

        // The trusted clock's time, not the raw wall time, picks the window.
        var now = _clock.Now(wall, awake);
        long window = ParentUnlockCode.Window(now);

        // The next window's code is accepted only near the end of the
        // current window.
        bool nearBoundary = now.ToUnixTimeSeconds() % ParentUnlockCode.WindowSeconds
            >= ParentUnlockCode.WindowSeconds - NextWindowToleranceSeconds;
        // Example: at Unix second 1,200,570 the offset in window 2000 is 570, at least 600 − 60 =
        // 540, so windows 2000, 1999 and 2001 are tried; at offset 100 only 2000 and 1999.
        var windows = nearBoundary ? new[] { window, window - 1, window + 1 } : new[] { window, window - 1 };

        foreach (var candidate in windows)
        {
            // Match tries every allowed minute count, so a hit also tells how many minutes the
            // code grants.
            if (ParentUnlockCode.Match(key, candidate, childId, code) is not { } minutes)
            {
                continue;
            }
            // The matching window, the minutes and the child together identify one code.
            string usedKey = $"{candidate}:{minutes}:{childId:N}";
            if (_used.Contains(usedKey))
            {
                // Leaving the loop sends a spent code on to the failure count below, like a wrong
                // one.
                break; // this code was already spent
            }

            _used.Add(usedKey);
            // Drops entries whose window, the part before the first colon, is older than the
            // previous window; those windows are no longer tried at this time.
            _used.RemoveAll(u => long.Parse(u[..u.IndexOf(':')]) < window - 1);
            // A good code clears both the attempt count and the lockout escalation.
            _failedInRound = 0;
            _level = 0;
            // A new code replaces any running session, its child and its claim.
            _session = TimeSpan.FromMinutes(minutes);
            _sessionStartedAt = now;
            _sessionChild = childId;
            _sessionClaimId = usedKey;
            // Kept until Settle removes it, so the server can be told of each accepted unlock.
            _claims.Add(new PendingClaim(usedKey, code, childId, now, minutes));
            if (_claims.Count > MaxPendingClaims)
            {
                // Removes from the front, where the oldest claims are.
                _claims.RemoveRange(0, _claims.Count - MaxPendingClaims);
            }
            Save(awake);
            return new UnlockResult(UnlockStatus.Unlocked, 0, 0, minutes);
        }

        // Reached when no candidate matched or the matching code was already spent.
        _failedInRound++;
        if (_failedInRound >= AttemptsPerRound)
        {
            _failedInRound = 0;
            // 300 × 2^level capped at 3600: level 0 gives 300 s, level 3 gives 2400 s, level 4 and
            // above 3600 s.
            _lockout = TimeSpan.FromSeconds(Math.Min(MaxLockoutSeconds,
                BaseLockoutSeconds * Math.Pow(2, _level)));
            _level++;
            Save(awake);
            return Throttled();
        }
        Save(awake);
        // Reports the attempts left in this round, e.g. 4 after the first wrong code.
        return new UnlockResult(UnlockStatus.Invalid, AttemptsPerRound - _failedInRound, 0, 0);
    }

    public Verdict Apply(Verdict server, DateTimeOffset wall, TimeSpan awake, Guid? childAtConsole)
    {
        lock (_gate) return ApplyCore(server, wall, awake, childAtConsole);
    }

    private Verdict ApplyCore(Verdict server, DateTimeOffset wall, TimeSpan awake, Guid? childAtConsole)
    {
        // Counting down first means a session that has just run out no longer covers the lock.
        TickCore(awake);
        // A lock for a different child (or one reported without identity)
        // is never covered by a session started for another child.
        if (!SessionActive || server.Type != VerdictType.Lock || childAtConsole is null
            || childAtConsole != _sessionChild)
        {
            return server;
        }

        // Round UP so the final visible second is still covered.
        long covered = (long)Math.Ceiling(_session.TotalSeconds);
        // With the default 600, 601 seconds left gives Allowed and 600 gives Warn; NextChangeAt is
        // when the session will run out.
        return server with
        {
            Type = covered > _warnSeconds ? VerdictType.Allowed : VerdictType.Warn,
            Reason = SessionReason,
            RemainingSeconds = covered,
            NextChangeAt = _clock.Now(wall, awake) + _session
        };
    }

    public void Reset(TimeSpan awake)
    {
        lock (_gate)
        {
            _used = [];
            _claims = [];
            _sessionClaimId = null;
            _failedInRound = 0;
            _level = 0;
            _lockout = TimeSpan.Zero;
            _session = TimeSpan.Zero;
            _sessionStartedAt = null;
            _sessionChild = null;
            // Later countdowns measure from this point, not from the previous baseline.
            _lastAwake = awake;
            Save(awake);
        }
    }

    /// <summary>When the child was blocked after the running session for that
    /// child started, the session ends. An unlock accepted AFTER that block
    /// is untouched.</summary>
    public void CancelIfBlockedAfter(DateTimeOffset blockedAt, Guid childId,
        DateTimeOffset wall, TimeSpan awake)
    {
        lock (_gate) CancelCore(blockedAt, childId, awake);
    }

    private void CancelCore(DateTimeOffset blockedAt, Guid childId, TimeSpan awake)
    {
        TickCore(awake);
        // Only a block strictly later than the session's start ends it; a block at or before the
        // start leaves it running.
        if (SessionActive && _sessionChild == childId && _sessionStartedAt is { } started
            && blockedAt > started)
        {
            _session = TimeSpan.Zero;
            _sessionStartedAt = null;
            _sessionChild = null;
            _sessionClaimId = null;
            Save(awake);
        }
    }

    /// <summary>
    /// Every accepted unlock not yet settled, with the seconds left for the
    /// one whose session is running.
    /// </summary>
    public IReadOnlyList<ParentUnlockClaim> ClaimsToSend(TimeSpan awake)
    {
        lock (_gate)
        {
            TickCore(awake);
            // Seconds are rounded up, and only the claim of the running session carries them;
            // others report 0.
            return [.. _claims.Select(c => new ParentUnlockClaim(
                c.Id, c.Code, c.ChildId, c.EnteredAt,
                c.Id == _sessionClaimId ? (long)Math.Ceiling(_session.TotalSeconds) : 0))];
        }
    }

    /// <summary>Forgets the claims the server has recorded, and ends the
    /// running session when its claim is among them.</summary>
    public void Settle(IEnumerable<string> settledIds, TimeSpan awake)
    {
        lock (_gate)
        {
            TickCore(awake);
            var ids = settledIds.ToHashSet();
            // An empty list still runs the countdown but changes and saves nothing.
            if (ids.Count == 0)
            {
                return;
            }
            int removed = _claims.RemoveAll(c => ids.Contains(c.Id));
            bool settledLiveSession = _sessionClaimId is not null && ids.Contains(_sessionClaimId);
            if (settledLiveSession)
            {
                _session = TimeSpan.Zero;
                _sessionStartedAt = null;
                _sessionChild = null;
                _sessionClaimId = null;
            }
            // Saves only when a claim was removed or the session ended; otherwise nothing changed.
            if (removed > 0 || settledLiveSession)
            {
                Save(awake);
            }
        }
    }

    /// <summary>
    /// Lockout seconds are rounded up, so 0.2 s left is shown as 1.
    /// </summary>
    private UnlockResult Throttled() => new(UnlockStatus.Throttled, 0,
        (long)Math.Ceiling(_lockout.TotalSeconds), 0);

    private void Save(TimeSpan awake)
    {
        try
        {
            _store.Save(new UnlockState(_used, _failedInRound, _level,
                (long)Math.Ceiling(_lockout.TotalSeconds),
                (long)Math.Ceiling(_session.TotalSeconds),
                _sessionStartedAt, _sessionChild, _claims, _sessionClaimId));
            // Only a successful save moves this mark, so after an IOException the periodic
            // condition in TickCore stays met and the next tick that counts something tries again.
            _lastSavedAwake = awake;
        }
        catch (IOException)
        {
            // Not persisted this time; the in-memory state (and the next save)
            // still apply.
        }
    }

    private static TimeSpan Max0(TimeSpan t) => t > TimeSpan.Zero ? t : TimeSpan.Zero;
}
