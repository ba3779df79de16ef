namespace ScreenTimeLimit.Core;

public enum UiScreen
{
    Starting,
    Connecting,
    /// <summary>Unpaired normal launch shows setup, never
    /// pairing — Resume/Cancel are reachable back doors INTO
    /// Pairing from here.</summary>
    NotLinked,
    /// <summary>
    /// UiRouter shows this for an unpaired device that is neither offline nor revoked.
    /// </summary>
    Pairing,
    ChooseAccount,
    SetupComplete,
    /// <summary>The connected control surface. Lock is shown once, attached to its device.</summary>
    Home,
    Diagnostics,
}
