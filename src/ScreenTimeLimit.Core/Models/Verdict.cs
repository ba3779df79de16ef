/*
 * Verdict record with factory helpers: the fail-closed verdict locks with reason NO_CONNECTION,
 * while reconnecting and startup allow use, and all three use policy version 0.
 */
namespace ScreenTimeLimit.Core.Models;

public sealed record Verdict(
    VerdictType Type,
    string? Reason,
    long? RemainingSeconds,
    DateTimeOffset? NextChangeAt,
    DateTimeOffset ServerTime,
    int PolicyVersion)
{
    public static Verdict FailClosed(DateTimeOffset now) =>
        new(VerdictType.Lock, "NO_CONNECTION", null, null, now, 0);

    /// <summary>
    /// Keeps this verdict's server time and policy version but clears the reason and time limits.
    /// </summary>
    public Verdict Unlimited() => new(VerdictType.Allowed, null, null, null, ServerTime, PolicyVersion);

    public static Verdict Reconnecting(DateTimeOffset now) =>
        new(VerdictType.Allowed, null, null, null, now, 0);

    public static Verdict Startup(DateTimeOffset now) =>
        new(VerdictType.Allowed, null, null, null, now, 0);
}
