namespace ScreenTimeLimit.Core;

/// <summary>Link health (spec §4.2) — orthogonal to pairing status.</summary>
public enum LinkStatus
{
    Unknown,
    Ok,
    Down,
}
