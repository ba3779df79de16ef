namespace ScreenTimeLimit.Core;

/// <summary>
/// Rate limit for child pairing attempts. Without a limit, the code can be
/// brute-forced within its life – rate limiting is the standard defence.
/// Decision rule: N attempts within the window -> further attempts rejected until
/// at least one slot frees. Attempts older than the window are dropped.
/// </summary>
public sealed class ConnectionCodeThrottle
{
    private readonly int _maxAttempts;
    private readonly int _windowSeconds;
    private readonly List<DateTimeOffset> _attempts;
    public ConnectionCodeThrottle(int maxAttempts = 5, int windowSeconds = 600)
    {
        _maxAttempts = maxAttempts;
        _windowSeconds = windowSeconds;
        _attempts = new List<DateTimeOffset>();
    }

    /// <summary>Returns true if the attempt is allowed and records it as an attempt.</summary>
    public bool TryRecord(DateTimeOffset now)
    {
        // An entry exactly windowSeconds old still counts. E.g. 5 per 600 s: attempts at minutes
        // 0–4 fill the window. A sixth attempt just after minute 10 is allowed once the first has
        // expired.
        _attempts.RemoveAll(t => t < now - TimeSpan.FromSeconds(_windowSeconds));
        // A refused attempt is not recorded, so retrying does not extend the block.
        if (_attempts.Count >= _maxAttempts) return false;
        _attempts.Add(now);
        return true;
    }
}
