namespace ScreenTimeLimit.Core;

/// <summary>
/// Which Windows account is at the physical console, remembered per Windows
/// session (SID) from children's own sign-ins. This is what keeps a child's
/// limits on the agent's system session even when the agent itself runs as
/// SYSTEM: WTS reports the system account as a local account, and a request
/// naming no account pair falls back to process-owner (system) logic.
///
/// A console with no recorded child sign-in stays unknown and does not
/// receive child limits.
/// </summary>
public sealed class ConsoleSubjects
{
    /// <summary>
    /// A stored value is a plain subject, bare "CHILD", or "CHILD:" followed by a hyphenated id.
    /// </summary>
    const string Child = "CHILD";
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _bySid;

    /// <summary>
    /// The snapshot is copied, so later changes do not touch the caller's dictionary.
    /// </summary>
    public ConsoleSubjects(IReadOnlyDictionary<string, string>? snapshot = null)
        => _bySid = snapshot is null
            ? new Dictionary<string, string>()
            : snapshot.ToDictionary(p => p.Key, p => p.Value);

    /// <summary>State does not survive a registration (console mappings included).</summary>
    public void Clear() { lock (_gate) _bySid.Clear(); }

    /// <summary>
    /// Records who is signed in on a console. Returns true when the value
    /// changed (caller should persist).
    /// </summary>
    public bool Record(string? sid, string? subject, Guid? childId = null)
    {
        // An empty SID or subject is ignored and reports no change.
        if (string.IsNullOrEmpty(sid) || string.IsNullOrEmpty(subject)) return false;
        // A child device pairs many profiles to one device, so the mapping is per
        // child, not just per device: when the server named the child, the value
        // carries its id.
        string value = subject == Child && childId is { } id ? $"{Child}:{id:D}" : subject;
        lock (_gate)
        {
            // An unchanged value returns false, so callers skip persisting.
            if (_bySid.TryGetValue(sid, out var existing) && existing == value) return false;
            _bySid[sid] = value;
            return true;
        }
    }

    // The child behind this console's per-child mapping, CHILD:{guid}.
    public Guid? ChildOf(string? sid)
    {
        if (string.IsNullOrEmpty(sid)) return null;
        // Bare CHILD, any other subject, or an unparsable id gives null. Child.Length + 1 skips
        // the "CHILD:" prefix.
        lock (_gate) return _bySid.TryGetValue(sid, out var mapped)
            && mapped.StartsWith("CHILD:", StringComparison.Ordinal)
            && Guid.TryParse(mapped.AsSpan(Child.Length + 1), out var id) ? id : null;
    }

    /// <summary>
    /// Child limits apply with this console focused only when a child sign-in
    /// was recorded for it. An empty or unmapped console does not count as the
    /// child.
    /// </summary>
    public bool LimitsApply(string? consoleSid)
    {
        if (string.IsNullOrEmpty(consoleSid)) return false;
        // Both bare CHILD and CHILD:{id} apply limits. Any other subject does not.
        lock (_gate) return _bySid.TryGetValue(consoleSid, out var v) && (v == Child || v.StartsWith("CHILD:", StringComparison.Ordinal));
    }

    /// <summary>Snapshot for state persistence (survives an agent restart).</summary>
    public IReadOnlyDictionary<string, string> Snapshot()
    {
        // A copy is returned, so the caller cannot change the live mapping.
        lock (_gate) return new Dictionary<string, string>(_bySid);
    }
}
