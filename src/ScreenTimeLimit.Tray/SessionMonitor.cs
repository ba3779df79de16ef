using Microsoft.Win32;

namespace ScreenTimeLimit.Tray;

// Session lock state comes from SessionSwitch as it happens; a periodic heartbeat re-sends the last
// known state so a listener that attached late still catches up.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class SessionMonitor : IDisposable
{
    private readonly System.Threading.Timer _heartbeat;
    // The heartbeat's read and send, and a switch's write and send, go one at a time, so a stale
    // reading is never sent after a newer one.
    private readonly object _gate = new();
    /// <summary>
    /// Starts false: the session counts as unlocked until a SessionLock arrives.
    /// </summary>
    private bool _locked;

    public event Action<bool>? Changed;

    public SessionMonitor()
    {
        SystemEvents.SessionSwitch += OnSessionSwitch;
        // The first send comes after ten seconds, then every ten. The callback runs on a
        // thread-pool thread, so listeners cannot assume the UI thread.
        _heartbeat = new System.Threading.Timer(
            _ => { lock (_gate) Changed?.Invoke(_locked); }, null,
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    public bool Locked => _locked;

    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        // Other switch reasons, such as logon or a remote connect, leave the state and the
        // listeners untouched.
        switch (e.Reason)
        {
            case SessionSwitchReason.SessionLock:
                lock (_gate)
                {
                    _locked = true;
                    Changed?.Invoke(true);
                }
                break;
            case SessionSwitchReason.SessionUnlock:
                lock (_gate)
                {
                    _locked = false;
                    Changed?.Invoke(false);
                }
                break;
        }
    }

    public void Dispose()
    {
        // SystemEvents is static, so without unsubscribing it would keep this instance alive and
        // calling.
        SystemEvents.SessionSwitch -= OnSessionSwitch;
        _heartbeat.Dispose();
    }
}
