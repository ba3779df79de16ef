namespace ScreenTimeLimit.Core;

// Where an interactive lock goes: the child's console tray serves it; the service's own
// session 0 never (no yellow from there; the consoleless dropdown is that service's job).
// The tray grace rides out UAC / logon, when the console session exists without a tray.
public static class LockRoutes
{
    public static readonly TimeSpan TrayGrace = TimeSpan.FromSeconds(30);

    public static LockRoute Choose(bool consoleSessionPresent, bool consoleTrayConnected, TimeSpan consoleTrayMissingFor)
    {
        if (!consoleSessionPresent) return LockRoute.None;
        if (consoleTrayConnected) return LockRoute.Tray;
        // A tray missing for exactly TrayGrace already counts as gone, so the session is
        // disconnected. Anything shorter waits for the tray.
        return consoleTrayMissingFor >= TrayGrace ? LockRoute.Disconnect : LockRoute.None;
    }
}
