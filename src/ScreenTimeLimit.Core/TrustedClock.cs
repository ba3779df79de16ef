namespace ScreenTimeLimit.Core;

/// <summary>
/// A clock anchored to server-provided time rather than the child's clock, which can be changed.
/// Time since the anchor is the larger of the wall-clock and running-time stretches, clamped at
/// zero, so winding the wall clock back never moves the result before the anchor.
/// </summary>
public sealed class TrustedClock
{
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first Anchor. Until then, Now returns the local clock unchanged.
    /// </summary>
    private DateTimeOffset? _server;
    private DateTimeOffset _wall;
    private TimeSpan? _awake;

    /// <param name="serverTime">The server clock.</param>
    /// <param name="wallAtSync">The local clock at the same moment.</param>
    /// <param name="awakeAtSync">Running time at the same moment, or <c>null</c> where the caller
    /// cannot measure it, which keeps wall-only anchoring.</param>
    public void Anchor(DateTimeOffset serverTime, DateTimeOffset wallAtSync, TimeSpan? awakeAtSync)
    {
        lock (_gate)
        {
            _server = serverTime;
            _wall = wallAtSync;
            _awake = awakeAtSync;
        }
    }

    /// <param name="wall">The local wall-clock reading.</param>
    /// <param name="awake">Running time at the same moment.</param>
    public DateTimeOffset Now(DateTimeOffset wall, TimeSpan awake)
    {
        lock (_gate)
            if (_server is { } server)
            {
                var stretch = wall - _wall;
                // Running time below the anchor's value is ignored, and the wall clock alone
                // decides.
                if (_awake is { } awakeAtSync && awake >= awakeAtSync)
                {
                    // Running time that has moved further than the wall clock overrides it.
                    var awakeStretch = awake - awakeAtSync;
                    // Example: the wall clock is set back 10 minutes while 5 minutes of running
                    // time pass. The stretch is 5 minutes, not minus 5.
                    if (awakeStretch > stretch) stretch = awakeStretch;
                }
                // With no running time and the clock set back, the result stays at the server's
                // anchor time.
                return server + (stretch > TimeSpan.Zero ? stretch : TimeSpan.Zero);
            }
            else
                return wall;
    }
}
