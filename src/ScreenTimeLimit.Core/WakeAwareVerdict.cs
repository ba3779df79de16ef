using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

/// <summary>
/// Detects sleep and decides what a wakeup, and then every poll, may believe.
///
/// <para>
/// This type is the single place the question is asked: it feeds any detected sleep to
/// <see cref="VerdictState"/> and lays a parent unlock, if any, over the live verdict.
/// </para>
/// </summary>
public sealed class WakeAwareVerdict
{
    private readonly VerdictState _state;
    private readonly SleepDetector _detector;
    private readonly ParentUnlock? _unlock;
    private readonly Func<Guid?>? _childAtConsole;

    public WakeAwareVerdict(VerdictState state, SleepDetector detector, ParentUnlock? unlock = null,
        Func<Guid?>? childAtConsole = null)
    {
        _state = state;
        _detector = detector;
        _unlock = unlock;
        _childAtConsole = childAtConsole;
    }

    /// <summary>
    /// Observe the clock and record any sleep it reveals.
    /// Returns the sleep so the caller can push a fresh heartbeat at once.
    /// </summary>
    public TimeSpan CheckForWake(DateTimeOffset now, TimeSpan awake)
    {
        var slept = _detector.Observe(now, awake);
        // A gap of zero or less counts as no sleep, and VerdictState is not told.
        if (slept > TimeSpan.Zero)
        {
            _state.OnWake(now, slept);
        }

        return slept;
    }

    /// <summary>
    /// Read what the child may be told, detecting any sleep on the way.
    /// </summary>
    public Verdict Current(DateTimeOffset now, TimeSpan awake)
    {
        // The wake is recorded before the read, so the verdict returned already reflects any sleep
        // just detected.
        CheckForWake(now, awake);
        return Effective(now, awake);
    }

    /// <summary>
    /// What the child may be told <i>right now</i>: the live verdict, with any override run on
    /// top of it.
    /// <para>
    /// Split from <see cref="Current"/> so a caller can read the verdict without checking for
    /// a wakeup.
    /// </para>
    /// </summary>
    public Verdict Effective(DateTimeOffset now, TimeSpan awake)
    {
        var live = _state.Current(now);
        // Without a ParentUnlock the live verdict passes through unchanged. With no childAtConsole
        // supplied, the unlock gets null for the child.
        return _unlock is null ? live : _unlock.Apply(live, now, awake, _childAtConsole?.Invoke());
    }
}
