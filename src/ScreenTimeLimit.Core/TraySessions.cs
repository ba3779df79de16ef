namespace ScreenTimeLimit.Core;

/// <summary>
/// Whether each logged-on user's session is the physical one, reported by their tray, kept per
/// session so that only the session that is active now decides.
/// </summary>
public sealed class TraySessions
{
    private readonly object _gate = new();
    private readonly Dictionary<int, SessionSignal> _signals = new();
    private readonly Dictionary<int, bool> _locked = new();

    /// <returns>True when the session reports itself unlocked and was not already known to be
    /// unlocked.</returns>
    public bool Record(int sessionId, bool sessionActive, bool locked, DateTimeOffset at)
    {
        lock (_gate)
        {
            // Null means the session never reported, so its first unlocked report counts as newly
            // unlocked.
            bool? previous = _locked.TryGetValue(sessionId, out var was) ? was : null;
            _signals[sessionId] = new SessionSignal(sessionActive, locked, at);
            _locked[sessionId] = locked;
            // True for a locked-to-unlocked change or a first unlocked report. Repeated unlocked
            // reports return false.
            return !locked && previous != false;
        }
    }

    /// <summary>
    /// After Forget, the session's next unlocked report counts as new again.
    /// </summary>
    public void Forget(int sessionId)
    {
        lock (_gate)
        {
            _signals.Remove(sessionId);
            _locked.Remove(sessionId);
        }
    }

    /// The reading for the currently active session, or <see cref="SessionSignal.None"/>
    /// when its user's tray has never reported.
    public SessionSignal For(int? activeSessionId)
    {
        // A null session id gives None.
        lock (_gate)
            return activeSessionId is { } id && _signals.TryGetValue(id, out var signal)
                ? signal
                : SessionSignal.None;
    }
}
