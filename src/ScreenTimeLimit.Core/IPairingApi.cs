using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

/// <summary>The one unauthenticated call the agent is permitted — carries the
/// installation token (claim tokens are deliberately NOT implemented)
/// and sends NOTHING else.</summary>
public interface IPairingApi
{
    /// <summary>
    /// Takes no credential parameter; everything sent travels in the request.
    /// </summary>
    Task<PairResponse> PairAsync(PairRequest request, CancellationToken ct);
}
