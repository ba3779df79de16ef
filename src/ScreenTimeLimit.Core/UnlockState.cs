namespace ScreenTimeLimit.Core;

/// <summary>
/// A code the console has accepted but not yet reported seeing. The child's clock does the
/// counting; the console's does not, so the console is owed an account of what was redeemed.
/// </summary>
public sealed record PendingClaim(string Id, string Code, Guid ChildId, DateTimeOffset EnteredAt, int Minutes);

/// <summary>
/// Everything the agent must remember if it dies mid-unlock: the single local truth over the
/// grace offset and the lockout level.
/// </summary>
public sealed record UnlockState(
    IReadOnlyList<string> UsedCodes,
    int FailedInRound,
    int LockoutLevel,
    long LockoutRemainingSeconds,
    long SessionRemainingSeconds,
    DateTimeOffset? SessionStartedAt,
    Guid? SessionChildId = null,
    IReadOnlyList<PendingClaim>? PendingClaims = null,
    string? SessionClaimId = null,
    int SchemaVersion = 1)
{
    /// <summary>
    /// The starting state: no used codes, no failures, no lockout, no session, no child and no
    /// pending claims. The trailing 1 matches the SchemaVersion default.
    /// </summary>
    public static readonly UnlockState Empty = new([], 0, 0, 0, 0, null, null, null, null, 1);
}
