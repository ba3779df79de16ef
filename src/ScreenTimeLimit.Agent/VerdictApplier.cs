/*
 * Remembers the last verdict type and reason so each change is logged once, and runs the console
 * lock callback on every call whose decision asks for it.
 */
using Microsoft.Extensions.Logging;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Agent;

/// <summary>Logs state changes and keeps the verdict↔lock pairing honest.</summary>
public sealed class VerdictApplier(ILogger<VerdictApplier> log)
{
    /// <summary>
    /// Starts at the enum default with a null reason, so the first verdict that differs from that
    /// is logged.
    /// </summary>
    private VerdictType _lastVerdict;
    private string? _lastReason;

    public void Apply(Verdict verdict, EnforcementDecision decision, Action lockConsole)
    {
        if (verdict.Type != _lastVerdict || verdict.Reason != _lastReason)
        {
            log.LogInformation("verdict {Old} ({OldReason}) -> {New} ({Reason})", _lastVerdict, _lastReason, verdict.Type, verdict.Reason);
            _lastVerdict = verdict.Type;
            _lastReason = verdict.Reason;
            // Checked only on a change, so an unenforced lock warns once per change instead of on
            // every call.
            if (verdict.Type == VerdictType.Lock && !decision.DoLock)
            {
                log.LogWarning("WOULD LOCK ({Reason}) — not enforcing ({Note})", verdict.Reason, decision.Note);
            }
        }
        // Independent of change detection: the lock repeats on every call while the decision says
        // so.
        if (decision.DoLock)
        {
            lockConsole();
        }
    }
}
