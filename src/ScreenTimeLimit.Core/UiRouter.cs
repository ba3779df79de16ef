using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

/// <summary>
/// Picks the screen the tray shows for the service's state.
/// </summary>
public static class UiRouter
{
    /// <param name="state">Null when the service has not yet written its state file.</param>
    /// <param name="serviceReachable">False when that file is stale and the service not answering.</param>
    /// <param name="accountChoiceDeferred">The parent backed out of choosing a profile; show home
    /// rather than asking again right away.</param>
    public static UiScreen Route(StateMessage? state, bool serviceReachable, bool accountChoiceDeferred = false)
    {
        // An unreachable service wins over everything, including a missing state.
        if (!serviceReachable) return UiScreen.Diagnostics;
        if (state is null) return UiScreen.Starting;

        // Any other pairing status falls through to the paired checks below.
        switch (state.Pairing)
        {
            case PairingStatus.Unpaired:
                // Pairing needs the server, so an unpaired device that cannot reach it shows
                // diagnostics instead.
                if (IsConnectivityError(state.LastErrorCode)) return UiScreen.Diagnostics;
                if (state.RegistrationRevoked) return UiScreen.NotLinked;
                return UiScreen.Pairing;
            case PairingStatus.Connecting:
                return UiScreen.Connecting;
        }

        // Order matters: account choice comes first, then the setup confirmation, then whether
        // attention is needed.
        if (state.AccountChoicePending && !accountChoiceDeferred) return UiScreen.ChooseAccount;
        if (state.ConfirmationPending) return UiScreen.SetupComplete;
        return NeedsAttention(state) ? UiScreen.Diagnostics : UiScreen.Home;
    }

    /// Diagnostics are shown when protection is off or there is no connection.
    public static bool NeedsAttention(StateMessage state) =>
        !state.ProtectionActive || state.Reason == "NO_CONNECTION";

    /// The service's error codes for failures to reach the internet or the server.
    private static bool IsConnectivityError(string? code) => code is ErrorCodes.NoInternet or ErrorCodes.ServerUnreachable or ErrorCodes.ServerError;
}
