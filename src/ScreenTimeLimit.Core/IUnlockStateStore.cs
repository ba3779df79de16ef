namespace ScreenTimeLimit.Core;

/// <summary>Reads and persists the canonical <see cref="UnlockState"/> — the SOLE owner of
/// the user-unlock policies from <c>POST /v1/unlock</c>/<c>POST /v1/lock</c>, DPAPI-protected
/// (the same protection as the device identity).</summary>
public interface IUnlockStateStore
{
    /// <summary>Missing, unreadable, malformed, oversized, unknown status, or a non-positive
    /// generation fall back to the inert state — never a partial/botched parse.</summary>
    UnlockState Load();

    /// <summary>
    /// Save takes the whole state. Load's return type is non-nullable, unlike the other stores, so
    /// a fallback always arrives as a value.
    /// </summary>
    void Save(UnlockState state);
}

/// <summary>
/// Outcome of one unlock-code attempt, sent in UnlockResultMessage with AttemptsLeft and
/// RetryAfterSeconds.
/// </summary>
public enum UnlockStatus
{
    Unlocked,
    Invalid,
    Malformed,
    Throttled,
    /// <summary>Feature disabled on this device (missing/corrupt/rotated-away key) — reported
    /// locally (the lock stays closed); NEVER a non-blocking state.</summary>
    Unavailable,
    NoChild,
}
