using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

/// <summary>
/// Turns the agent's running state into one human-readable capability
/// statement. Every claim is derived, never asserted: it describes what the
/// child's screen is doing now and what last reached a parent, and says so
/// out loud when the answer is "nothing". This is the substance of the
/// product promise, so it cannot be a constant string.
/// </summary>
public sealed class AgentStatus
{
    // Match the heartbeat cadence: history without state lags one tick
    // behind every change anyway, so anything finer is invisible load.
    private static readonly TimeSpan SnapshotSaveInterval = TimeSpan.FromSeconds(60);

    private readonly IAgentStateStore _store;
    private AgentState _state;
    private bool _paired;
    private bool _connecting;

    // Whether this device reports sign-in names at all. True on Microsoft child
    // devices, false on the on-prem agent, which has no Microsoft identity to
    // map an account to. The two must not describe themselves the same way:
    // the parent assigns to a chosen person there, not to a sign-in name.
    public bool ReportsAccounts { get; init; }

    // Read once, before any input: a plain model name is harmless, a name
    // carrying the owner's first name must never travel to the parent's screen.
    public string ComputerName { get; init; }

    // Link health under the raw grey connecting pill. Unknown until the first
    // heartbeat resolves; never initialised optimistically.
    private LinkStatus _internet;
    private LinkStatus _server;

    private readonly ConsoleSubjects _subjects;

    // The account the child picked from the Windows sign-in screen. Not
    // persisted: it lives exactly as long as the handoff it seeded, because
    // once enrollment completes the server's own identity proof – the MS
    // Graph token exchange – is authoritative and must not be second-guessed
    // from a screen the child may have tapped by accident.
    private string? _chosenAccount;

    private readonly object _gate = new();

    /// <summary>
    /// The state comes from disk when present. If it is missing, an already paired device counts
    /// its confirmation as shown and is not prompted again.
    /// </summary>
    public AgentStatus(IAgentStateStore store, bool paired)
    {
        _store = store;
        _paired = paired;
        _state = store.Load() ?? new AgentState(
            PairingConfirmationShown: paired,
            ChildName: null,
            LastResponse: null,
            LastSyncAt: null,
            LastErrorCode: null,
            LastErrorAt: null);
        // Console mappings are restored from the saved state, so a restart keeps the limits in
        // place.
        _subjects = new ConsoleSubjects(_state.AccountSubjects);
    }

    /// <summary>
    /// The child named a screen (main window or the login screen): the account
    /// later seen signing in under that session is this one. Nothing maps until
    /// that sign-in is observed; a screen kept open without signing in is no
    /// account at all.
    /// </summary>
    public void OnChildAccountChosen(string accountName)
    {
        // This replaces any earlier choice. OnPaired and OnRevoked clear it.
        lock (_gate) _chosenAccount = accountName;
    }

    // A child sign-in was observed on this console: remember "DOMAIN\user" was
    // that console's child, persisted so a restart keeps today's limits.
    public void OnConsoleSubject(string sid, string subject, DateTimeOffset now) =>
        OnConsoleSubject(sid, subject, childId: null, now);

    // childId is the child the server resolved from the Graph directory; with
    // it the mapping names that child, not just "a child".
    public void OnConsoleSubject(string sid, string subject, Guid? childId, DateTimeOffset now)
    {
        // Record returns false for empty or unchanged input, so repeated sign-ins cause no write.
        // ConsoleSubjects locks on its own gate.
        if (!_subjects.Record(sid, subject, childId)) return;
        lock (_gate)
        {
            // Snapshot is a copy, so the persisted state does not alias the live mapping.
            _state = _state with { AccountSubjects = _subjects.Snapshot() };
            Save(now);
        }
    }

    // Who is signed in on this console per the server's last answer, falling
    // back to the heartbeat-level child if there is no console mapping, but
    // only on a device that does not report sign-in names.
    public Guid? ChildAtConsole(string? consoleSid)
    {
        // When a console SID is given, only its mapping answers, and an unmapped console gives
        // null. The heartbeat fallback applies only without a SID.
        if (!string.IsNullOrEmpty(consoleSid)) return _subjects.ChildOf(consoleSid);
        return !ReportsAccounts ? LastResponse?.SubjectChildId : null;
    }

    /// <summary>
    /// Whether the child's limits apply to the focused window: only a console
    /// on which a child sign-in was recorded counts as the child; an empty or
    /// unknown console does not.
    /// </summary>
    public bool LimitsApply(string? consoleSid) => _subjects.LimitsApply(consoleSid);

    // Atomic read: the heartbeat and toast threads read these while the agent
    // thread rewrites _state on sync errors and revocation. Reads under the
    // same gate as the writers, so no caller sees a half-updated snapshot.
    public DateTimeOffset? LastSyncAt { get { lock (_gate) return _state.LastSyncAt; } }
    public HeartbeatResponse? LastResponse { get { lock (_gate) return _state.LastResponse; } }
    public bool Paired { get { lock (_gate) return _paired; } }

    public void OnPaired(string childName, DateTimeOffset now)
    {
        lock (_gate)
        {
            _paired = true;
            _connecting = false;
            _chosenAccount = null;
            // Fresh pairing, fresh history: reused subject mappings from a
            // previous registration would be resurrected blind.
            _subjects.Clear();
            // The new state starts with the confirmation not shown and RegistrationRevoked reset
            // to false.
            _state = new AgentState(PairingConfirmationShown: false, childName, null, null, null, null);
            Save(now);
        }
    }

    // User-initiated disconnect: back to unconfirmed from the agent's side.
    // If the server side is also unreachable, the heartbeat loop converges.
    public void OnUnlinked(DateTimeOffset now)
    {
        lock (_gate)
        {
            _paired = false;
            _connecting = false;
            _internet = LinkStatus.Unknown;
            _server = LinkStatus.Unknown;
            // The persisted state drops the account mappings. The in-memory ConsoleSubjects and
            // the chosen account are left as they are.
            _state = new AgentState(PairingConfirmationShown: false, null, null, null, null, null);
            Save(now);
        }
    }

    public void OnRevoked(DateTimeOffset now)
    {
        lock (_gate)
        {
            _paired = false;
            _connecting = false;
            _chosenAccount = null;
            _internet = LinkStatus.Unknown;
            _server = LinkStatus.Unknown;
            _subjects.Clear();           // a new registration re-learns its consoles
            // RegistrationRevoked is the only thing kept here. It lasts until the next OnPaired
            // builds a fresh state.
            _state = new AgentState(
                PairingConfirmationShown: false,
                ChildName: null,
                LastResponse: null,
                LastSyncAt: null,
                LastErrorCode: null,
                LastErrorAt: null,
                RegistrationRevoked: true);
            Save(now);
        }
    }

    public void SetConnecting(bool connecting)
    {
        lock (_gate) _connecting = connecting;
    }

    public void OnConfirmationShown()
    {
        lock (_gate)
        {
            // Writes only on the first call; repeat calls change nothing.
            if (_state.PairingConfirmationShown) return;
            _state = _state with { PairingConfirmationShown = true };
            Save(DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Heartbeat round-trip succeeded: state + timestamp stored. DTO, not
    /// signing: state may be stored even as inactive – on the on-prem agent no
    /// local enforcement runs, but the parent should still see
    /// the last viewed state.
    /// </summary>
    public void OnHeartbeatSuccess(HeartbeatResponse response, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Keep whatever we learned before when the server has not caught up
            // yet (expected on the very first beat of a new registration): a
            // later Microsoft sign-in call must arrive with the right name
            // already in hand, since it does not wait for the next heartbeat.
            HeartbeatResponse? previous = _state.LastResponse;
            // A blank name in the response keeps the last known name instead of wiping it.
            string? childName = string.IsNullOrWhiteSpace(response.ChildName)
                ? _state.ChildName : response.ChildName;
            _state = _state with
            {
                ChildName = childName,
                LastResponse = response,
                LastSyncAt = now,
                // A heartbeat round-trip succeeded – the only event that retires a
                // transient error. In-memory state still cleared; the on-disk
                // snapshot below only writes on a policy change or the interval.
                LastErrorCode = null,
                LastErrorAt = null,
            };
            // A completed round-trip proves both the internet and the server are reachable.
            _internet = LinkStatus.Ok;
            _server = LinkStatus.Ok;
            // Reconstructing a state across a restart needs the last response and
            // when it landed, not the fine grain. Writing per heartbeat once put
            // a multi-megabyte history file on a child's disk for a week.
            if (PolicyChanged(previous, response) || now - _lastSavedAt >= SnapshotSaveInterval)
                Save(now);
        }
    }

    // When the on-disk snapshot was last written (in Save below).
    // Initialised so a fresh agent writes once before anything that follows.
    private DateTimeOffset _lastSavedAt = DateTimeOffset.MinValue;

    public void OnFailure(string errorCode, LinkStatus internet, DateTimeOffset now)
    {
        lock (_gate)
        {
            // Any failure ends a pairing attempt that is in progress.
            _connecting = false;
            _internet = internet;
            // Only connectivity codes mark the server down. Any other code, e.g. AuthRejected,
            // means the server did answer.
            _server = errorCode is ErrorCodes.NoInternet or ErrorCodes.ServerUnreachable or ErrorCodes.ServerError
                ? LinkStatus.Down
                : LinkStatus.Ok;
            // Keep the last known policy, but remain honest about why there was no
            // confirmation in this heartbeat.
            if (_state.LastErrorCode != errorCode)
            {
                _state = _state with { LastErrorCode = errorCode, LastErrorAt = now };
                Save(now);
            }
        }
    }

    /// <summary>
    /// What the tray is shown: this status with the effective verdict, what enforcement decided
    /// this cycle, and the parent unlock's standing for the child at the console.
    /// </summary>
    public StateMessage ToStateMessage(Verdict verdict, EnforcementDecision decision, EnforcementSettings settings,
        ParentUnlock unlock, Guid? childAtConsole, string timezone, DateTimeOffset now)
    {
        lock (_gate)
        {
            var response = _state.LastResponse;
            var account = ChildAccount(response);
            // Seconds are rounded up, so 0.2 s left shows as 1 and a running session or lockout
            // never reads 0. An unlock is offered only under a lock verdict, for a known child
            // with a key.
            return new StateMessage(
                Verdict: verdict.Type.ToString().ToUpperInvariant(),
                Reason: verdict.Reason ?? string.Empty,
                RemainingSeconds: verdict.RemainingSeconds,
                UsedSecondsToday: response?.UsedSecondsToday ?? 0,
                DailyLimitSecondsToday: response?.DailyLimitSecondsToday,
                AllowedHoursToday: response?.AllowedHoursToday!,
                NextChangeAt: verdict.NextChangeAt,
                Timezone: timezone,
                ShowOverlay: decision.ShowOverlay,
                Enforcing: decision.Enforcing,
                Connected: _paired && _server == LinkStatus.Ok,
                AsOf: now,
                Locale: settings.Config.Locale,
                Pairing: _connecting ? PairingStatus.Connecting : _paired ? PairingStatus.Paired : PairingStatus.Unpaired,
                ConfirmationPending: _paired && !_state.PairingConfirmationShown,
                ChildName: _state.ChildName,
                Internet: _internet,
                Server: _server,
                LastSyncAt: _state.LastSyncAt,
                LastErrorCode: _state.LastErrorCode,
                ProtectionActive: !settings.SafeMode,
                ParentUnlockAvailable: verdict.Type == VerdictType.Lock && childAtConsole is { } child && unlock.HasKey(child),
                ParentSessionSeconds: unlock.SessionActive ? (long)Math.Ceiling(unlock.SessionRemaining.TotalSeconds) : null,
                UnlockLockedForSeconds: (long)Math.Ceiling(unlock.LockoutRemaining.TotalSeconds),
                AccountChoicePending: ReportsAccounts && _paired && account is null,
                ChildAccountName: account,
                ComputerName: ComputerName,
                RegistrationRevoked: _state.RegistrationRevoked);
        }
    }

    // The sign-in name the server resolves the child from: the server's own
    // heartbeat answer, else the account the child named on the handoff screen.
    private string? ChildAccount(HeartbeatResponse? r) =>
        !string.IsNullOrWhiteSpace(r?.ChildAccountName) ? r!.ChildAccountName
        : _chosenAccount;

    /// <summary>
    /// A null previous response, as on the first beat, counts as a change. Any listed field
    /// differing forces a save whatever the interval.
    /// </summary>
    private static bool PolicyChanged(HeartbeatResponse? a, HeartbeatResponse b) =>
        a is null || a.Verdict != b.Verdict || a.Reason != b.Reason ||
        a.PolicyVersion != b.PolicyVersion ||
        a.DailyLimitSecondsToday != b.DailyLimitSecondsToday ||
        a.AllowedHoursToday != b.AllowedHoursToday ||
        a.ChildName != b.ChildName;

    /// <summary>
    /// Every caller holds _gate. On an IO or access error _lastSavedAt is not advanced, so the next
    /// heartbeat tries the write again.
    /// </summary>
    private void Save(DateTimeOffset now)
    {
        try
        {
            _store.Save(_state);
            _lastSavedAt = now;
        }
        catch (IOException) { } // brief lock by backup/virus scanner – retried on the next heartbeat
        catch (UnauthorizedAccessException) { }
    }
}
