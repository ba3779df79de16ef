/*
 * Outcome of an unlock request; counters and minutes default to zero.
 */
namespace ScreenTimeLimit.Core;

public sealed record UnlockResult(UnlockStatus Status, int AttemptsLeft = 0, long RetryAfterSeconds = 0, int Minutes = 0);
