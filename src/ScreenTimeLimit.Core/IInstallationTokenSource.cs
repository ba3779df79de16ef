namespace ScreenTimeLimit.Core;

/// <summary>
/// Read is nullable, so callers must handle an absent token before pairing rather than sending
/// nothing.
/// </summary>
public interface IInstallationTokenSource
{
    /// <summary>
    /// The token from the fixed path as written — unvalidated, untrimmed, never logged.
    /// Callers send the value byte-for-byte (no trim) — an unexpected value is the Backend's
    /// signal (the token match) - do not normalise it away.
    /// </summary>
    string? Read();

    /// <summary>
    /// Belt-and-braces consume at the end of a successful pairing (the MSI
    /// custom action deletes it next interaction in the normal flow).
    /// </summary>
    void Consume();
}
