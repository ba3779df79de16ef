using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// <summary>
/// The agent as the window sees it: its last state and the requests the screens make. The pipe
/// (<see cref="PipeBackend"/>) in a real run, <see cref="SimBackend"/> in the dev modes.
/// </summary>
internal interface IUiBackend
{
    /// <summary>Null until the agent has sent a state.</summary>
    StateMessage? State { get; }

    bool ServiceReachable { get; }

    /// <summary>
    /// MainForm handles this with BeginInvoke, so it may be raised from any thread.
    /// </summary>
    event Action? Changed;

    Task<ConnectResultMessage> ConnectAsync(string code);

    void Retry();

    /// <summary>
    /// MainForm calls this once the user acknowledges the setup-complete screen.
    /// </summary>
    void ConfirmationShown();

    /// <summary>Null when the agent did not answer in time.</summary>
    Task<DiagnosticsReportMessage?> RequestReportAsync();

    /// <summary>Null when the agent did not answer in time.</summary>
    Task<AccountsMessage?> RequestAccountsAsync();

    Task<ChooseAccountResultMessage> ChooseAccountAsync(string sid);

    string? CurrentUserSid { get; }
}
