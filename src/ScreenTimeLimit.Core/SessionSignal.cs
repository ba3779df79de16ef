namespace ScreenTimeLimit.Core;

/// <summary>
/// Whether the physical console is the active, unlocked Windows session. The tray runs in that
/// session and learns it directly; the plain LocalSystem service does not, because session 0 is
/// always "locked" there. <see cref="At"/> lets the service discard an answer that has gone quiet
/// instead of trusting it forever.
/// </summary>
public sealed record SessionSignal(bool SessionActive, bool Locked, DateTimeOffset At)
{
    /// <summary>
    /// At is MinValue, so None always counts as stale and Effective falls back to whether a console
    /// session is present.
    /// </summary>
    public static readonly SessionSignal None = new(false, false, DateTimeOffset.MinValue);
}

/// <summary>
/// Whether the console session counts as in use. Only a fresh report says so: an expired report
/// falls back to whether a console session is present at all.
/// </summary>
public static class SessionActivity
{
    /// <summary>
    /// A report exactly staleAfter old still counts. Only a strictly older one falls back.
    /// </summary>
    public static bool Effective(SessionSignal signal, DateTimeOffset now, bool consoleSessionPresent, TimeSpan staleAfter) =>
        now - signal.At > staleAfter
            ? consoleSessionPresent
            : signal.SessionActive && !signal.Locked;
}
