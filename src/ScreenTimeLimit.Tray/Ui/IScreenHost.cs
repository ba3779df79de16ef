using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// <summary>What a screen may ask of the window that shows it.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal interface IScreenHost
{
    IUiBackend Backend { get; }
    Strings Strings { get; }
    AgentLinks Links { get; }
    /// <summary>
    /// The window's clock; MainForm takes it as an optional constructor argument, so screens read a
    /// test clock when one is given.
    /// </summary>
    DateTimeOffset Now { get; }

    void OpenUrl(string url);
    void ContactSupport(bool includeDiagnostics);
    void StartPairing();
    void ShowPairingForm();
    void ShowPairingError();
    void CancelPairing();
    void OpenDiagnostics();
    void CloseDiagnostics();
    void ConfirmationAcknowledged();
    void FinishAccountChoiceLater();
}
