namespace ScreenTimeLimit.Core;

/// <summary>Link health — orthogonal to pairing status.</summary>
public enum LinkStatus
{
    /// <summary>
    /// Unknown is value 0, so it is the default. StateMessage defaults to it and HomeView shows it
    /// as connecting.
    /// </summary>
    Unknown,
    Ok,
    Down,
}
