namespace ScreenTimeLimit.Core;

/// <summary>
/// Per-control color mapping: the
/// traffic-light emoji convention is intentionally NOT reproduced.
/// </summary>
public enum StatusTone
{
    /// <summary>
    /// Each control maps these to its own colors.
    /// </summary>
    Positive,
    Warning,
    Negative,
    Neutral,
}
