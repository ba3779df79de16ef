namespace ScreenTimeLimit.Core;

/// <summary>
/// A resume from hibernation or modern standby looks like time that never passed: the local clock
/// moved on, but the running time did not. The gap is how far the two disagree, and past
/// <see cref="Threshold"/> that difference is the machine being off rather than slow.
/// </summary>
public sealed class SleepDetector
{
    public static readonly TimeSpan Threshold = TimeSpan.FromSeconds(10);

    private DateTimeOffset? _lastWall;
    private TimeSpan _lastAwake;

    /// <param name="wall">Local clock, which a sleep moves.</param>
    /// <param name="awake">Running time, which a sleep does not.</param>
    /// <returns>The sleep just observed, or zero for an ordinary tick.</returns>
    public TimeSpan Observe(DateTimeOffset wall, TimeSpan awake)
    {
        // Example: the local clock moved 3600 s while running time moved 5 s, which gives a gap of
        // 3595 s. The first call has no baseline and gives zero.
        var gap = _lastWall is { } previous
            ? wall - previous - (awake - _lastAwake)
            : TimeSpan.Zero;

        _lastWall = wall;
        _lastAwake = awake;

        // Gaps under 10 s count as drift. A negative gap, from the clock being set back, is also
        // zero.
        return gap < Threshold ? TimeSpan.Zero : gap;
    }
}
