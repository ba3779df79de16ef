namespace ScreenTimeLimit.Core;

/// <summary>
/// Decides when the tray should open its own window because the computer is unpaired.
///
/// <para>A client that is <i>not</i> paired has nothing to poll with, so nobody tells it when
/// it should show its window.</para>
///
/// <para>So this is the safety net: open the window for an unpaired computer, once per run.
/// It does not loop, because a console that is genuinely meant to be unpaired would otherwise
/// have its window reopened every time it is asked.</para>
/// </summary>
public sealed class UnpairedWindowTrigger
{
    /// <summary>
    /// Set on the first true answer and never cleared, so one instance opens the window at most
    /// once.
    /// </summary>
    private bool _opened;

    /// <param name="pairing">The state read from disk at the moment of asking.</param>
    public bool ShouldOpen(PairingStatus pairing)
    {
        // Any other pairing status leaves the flag untouched, so a later Unpaired still opens the
        // window.
        if (pairing != PairingStatus.Unpaired || _opened)
        {
            return false;
        }

        _opened = true;
        return true;
    }
}
