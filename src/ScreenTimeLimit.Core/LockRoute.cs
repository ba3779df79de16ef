namespace ScreenTimeLimit.Core;

/// <summary>
/// None is zero, so a default-initialised route reads as not locked.
/// </summary>
public enum LockRoute
{
    /// <summary>Not locked (or a vanished route falls back here).</summary>
    None,
    Tray,
    Disconnect,
}
