namespace ScreenTimeLimit.Core.Models;

/// <summary>
/// Response body of a device heartbeat.
/// </summary>
/// <param name="Verdict"><c>allowed</c>, <c>warning</c>, or <c>blocked</c>.</param>
/// <param name="Reason">Why the verdict was given, e.g. "daily_limit".</param>
/// <param name="RemainingSeconds">Time left; null when there is no limit.</param>
/// <param name="NextChangeAt">When the verdict next changes, if known.</param>
/// <param name="ServerTime">The server's time.</param>
/// <param name="PolicyVersion">The version of the policy the verdict was computed from.</param>
/// <param name="AllowedHoursToday">The child's allowed hours for today; null when the policy has none.</param>
/// <param name="UsedSecondsToday">Time already counted today.</param>
/// <param name="DailyLimitSecondsToday">Today's daily cap; null when the policy has no daily limit.</param>
/// <param name="ChildName">The child the device belongs to.</param>
/// <param name="Update">A newer agent build, when one is offered; null when current.</param>
/// <param name="ManualBlockAt">A parent's "block now", when one was given.</param>
/// <param name="Subject">The subject to accumulate usage for.</param>
/// <param name="ChildAccountName">Windows account name of the child this device belongs to.</param>
/// <param name="SubjectChildId">The child the subject belongs to, when it is pinned to one.</param>
/// <param name="UnlockKeys">Parent-generated unlock codes.</param>
/// <param name="RevokedUnlockKeys">Ids of unlock codes revoked since the last successful heartbeat.</param>
/// <param name="SettledUnlocks">Idempotency keys of unlocks the parent app reported applied since the last successful heartbeat.</param>
public sealed record HeartbeatResponse(
    string Verdict,
    string? Reason,
    long? RemainingSeconds,
    DateTimeOffset? NextChangeAt,
    DateTimeOffset ServerTime,
    int PolicyVersion,
    AllowedHours? AllowedHoursToday = null,
    long UsedSecondsToday = 0,
    long? DailyLimitSecondsToday = null,
    string? ChildName = null,
    UpdateOffer? Update = null,
    DateTimeOffset? ManualBlockAt = null,
    string? Subject = null,
    string? ChildAccountName = null,
    Guid? SubjectChildId = null,
    IReadOnlyList<UnlockKeyGrant>? UnlockKeys = null,
    IReadOnlyList<Guid>? RevokedUnlockKeys = null,
    IReadOnlyList<string>? SettledUnlocks = null);

/// <summary>
/// One held unlock code — the agent's local copy of an unlock.
/// </summary>
public sealed record HeldUnlockKey(Guid ChildId, string Fingerprint);

/// <summary>One unlock code as it travels: the child it lifts and the code text.</summary>
public sealed record UnlockKeyGrant(Guid ChildId, string Key);

/// <summary>
/// A code the blocked child entered and the agent has not yet reported back.
/// </summary>
public sealed record ParentUnlockClaim(
    string Id,
    string Code,
    Guid ChildId,
    DateTimeOffset EnteredAt,
    long RemainingSeconds);

/// <summary>
/// A request about a local account, identified by its SID.
/// </summary>
public sealed record ChildAccountRequest(string Sid);
