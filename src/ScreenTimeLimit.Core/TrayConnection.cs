using System.IO.Pipes;

namespace ScreenTimeLimit.Core;

/// <summary>
/// One open pipe connection, with the session it belongs to when known.
/// </summary>
public sealed class TrayConnection(int id, int? sessionId)
{
    /// <summary>Serialises writes to the stream.</summary>
    internal SemaphoreSlim WriteLock { get; } = new(1, 1);

    public int Id { get; } = id;
    /// <summary>
    /// Null when the session is unknown.
    /// </summary>
    public int? SessionId { get; } = sessionId;
    /// <summary>
    /// Null until assigned after construction.
    /// </summary>
    internal Stream? Stream { get; set; }
}
