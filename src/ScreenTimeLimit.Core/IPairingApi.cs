using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

/// <summary>The one unauthenticated call the agent is permitted (spec §7.1) — carries the
/// installation token (claim tokens are deliberately NOT implemented; spec §7.1 note)
/// and sends NOTHING else.</summary>
public interface IPairingApi
{
    Task<PairResponse> PairAsync(PairRequest request, CancellationToken ct);
}
