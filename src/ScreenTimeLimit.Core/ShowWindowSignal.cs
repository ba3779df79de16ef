using System.Runtime.Versioning;

namespace ScreenTimeLimit.Core;

/// <summary>
/// A named signal with which the agent service asks the tray to bring its one window forward.
/// The tray listens on an auto-reset event; the service signals it when it exists.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ShowWindowSignal : IDisposable
{
    private readonly EventWaitHandle _event;
    private readonly RegisteredWaitHandle _wait;

    /// <param name="name">The event name shared by the service and the tray.</param>
    public ShowWindowSignal(string name, Action onSignal)
    {
        _event = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        // A timeout of -1 waits forever, and executeOnlyOnce false re-arms the wait, so each Set
        // runs onSignal once on a pool thread.
        _wait = ThreadPool.RegisterWaitForSingleObject(_event, (_, _) => onSignal(), null, -1, false);
    }

    /// Returns false when no tray is listening.
    public static bool Signal(string name)
    {
        if (!EventWaitHandle.TryOpenExisting(name, out var e)) return false;
        using (e) return e.Set();
    }

    public void Dispose()
    {
        // The wait is unregistered first so the pool stops waiting before the handle closes.
        _wait.Unregister(null);
        _event.Dispose();
    }
}
