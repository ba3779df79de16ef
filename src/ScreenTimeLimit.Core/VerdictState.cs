using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

/// <summary>
/// Heartbeat verdict state machine.
/// On startup there is no verdict, so the startup verdict is returned.
/// Once a verdict is obtained, a connection failure is tolerated for a grace period; beyond
/// that the verdict fails closed, unless a wake's reconnect window is still open.
/// After a wakeup, a verdict whose next change time has already passed counts as out of grace
/// until a heartbeat confirms it again.
/// </summary>
public sealed class VerdictState
{
    /// <summary>
    /// Used whenever the constructor is given no reconnect window.
    /// </summary>
    public static readonly TimeSpan DefaultReconnectWindow = TimeSpan.FromSeconds(60);

    private readonly TimeSpan _offlineGrace;
    private readonly TimeSpan? _reconnectWindow;
    private Verdict? _last;
    /// <summary>
    /// MinValue means no contact yet. It is only read once _last is set, so the huge gap never
    /// reaches the grace test.
    /// </summary>
    private DateTimeOffset _lastSuccessAt = DateTimeOffset.MinValue;
    private bool _unconfirmed;
    /// <summary>
    /// Only consulted while _unconfirmed is true, so its default before the first wake is never
    /// used.
    /// </summary>
    private DateTimeOffset _reconnectingSince;

    public VerdictState(TimeSpan offlineGrace, TimeSpan? reconnectWindow = null)
    {
        _offlineGrace = offlineGrace;
        _reconnectWindow = reconnectWindow;
    }

    /// <summary>
    /// Latest policy revision this device has applied, or null before the first verdict.
    /// </summary>
    public int? LastPolicyVersion => _last?.PolicyVersion;

    /// <summary>A successful heartbeat.</summary>
    public void OnHeartbeatSuccess(Verdict verdict, DateTimeOffset now)
    {
        _last = verdict;
        _lastSuccessAt = now;
        _unconfirmed = false;
    }

    /// <summary>Forget the last verdict and the last contact.</summary>
    /// <remarks>
    /// Used when this computer is put back into unpaired mode. After a reset there is no
    /// verdict at all yet, so <see cref="Current"/> returns the startup verdict: it checks
    /// <c>_last == null</c> first.
    /// </remarks>
    public void Reset()
    {
        _last = null;
        _lastSuccessAt = DateTimeOffset.MinValue;
        _unconfirmed = false;
    }

    /// <summary>Detect wake; keep the grace anchored to wall now, and require reconfirmation.</summary>
    public void OnWake(DateTimeOffset now, TimeSpan slept)
    {
        // With no verdict there is no anchor to move; Current returns the startup verdict
        // regardless.
        if (_last is not null)
        {
            // For example, last contact 5 minutes before a 30-minute sleep: on waking the grace
            // sees 5 minutes offline, not 35.
            _lastSuccessAt += slept; // time asleep doesn't count against grace
        }

        // The verdict needs confirming again; the reconnect window starts at the wakeup.
        _unconfirmed = true;
        _reconnectingSince = now;
    }

    /// <summary>Current verdict, with the remaining seconds drained by the time since the last contact.</summary>
    public Verdict Current(DateTimeOffset now)
    {
        if (_last is null)
        {
            return Verdict.Startup(now);
        }

        // When out of grace, an unreachable console does not instantly strand the child:
        // until the reconnect window lapses the verdict is Reconnecting, not FailClosed.
        if ((_unconfirmed && now >= (_last.NextChangeAt ?? DateTimeOffset.MaxValue))
            || now - _lastSuccessAt > _offlineGrace)
        {
            // Out of grace means one of two things. Either a wake left the verdict unconfirmed and
            // its NextChangeAt has passed (a null NextChangeAt never expires this way), or the
            // time since the last contact exceeds the offline grace.
            return IsReconnecting(now)
                ? Verdict.Reconnecting(now)
                : Verdict.FailClosed(now);
        }

        // The stored verdict is left as it is; only the returned copy has its remaining seconds
        // drained.
        return _last with { RemainingSeconds = ExtrapolateRemaining(now) };
    }

    /// <summary>A wakeup is unconfirmed and still inside the reconnect window.</summary>
    public bool IsReconnecting(DateTimeOffset now) =>
        _unconfirmed && InReconnectWindow(now);

    /// <summary>
    /// Strict less-than: at exactly the window length, 60 s by default, the wake counts as outside
    /// the window.
    /// </summary>
    private bool InReconnectWindow(DateTimeOffset now) =>
        now - _reconnectingSince < (_reconnectWindow ?? DefaultReconnectWindow);

    /// <summary>Reduce the remaining time of a verdict by the offline elapsed time (local seconds).</summary>
    private long? ExtrapolateRemaining(DateTimeOffset now)
    {
        if (_last!.RemainingSeconds is not { } local)
        {
            return null;
        }

        // Clamped at zero, so a clock set back before the last contact adds no time. Fractional
        // seconds are truncated.
        var drained = (long)Math.Max(0, (now - _lastSuccessAt).TotalSeconds);
        // For example, 600 s left at the last contact and 130.7 s since then gives 600 - 130 =
        // 470. The result is never below zero.
        return Math.Max(0, local - drained);
    }
}
