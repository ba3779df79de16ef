using System.Runtime.Versioning;
using Microsoft.Win32;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// Reads the activation token from and consumes it out of the agent's machine-wide <c>HKLM</c> key.
/// The key is ACL'd by the installer (SYSTEM / administrators full control) and caches nothing, so a value
/// written during an online install is seen by the already-running service.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryInstallationTokenSource : IInstallationTokenSource
{
    private const string SubKey = @"SOFTWARE\ScreenTimeLimit";
    private const string ValueName = "InstallationToken";

    public string? Read()
    {
        using var key = Registry.LocalMachine.OpenSubKey(SubKey);
        var value = (key?.GetValue(ValueName) as string)?.Trim();
        // Surrounding whitespace is trimmed. A missing key, a missing value, a non-string value or
        // a blank value all read as no token.
        return string.IsNullOrEmpty(value) ? null : value;
    }

    public void Consume()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(SubKey, writable: true);
            // A missing key or value is not an error: a null key skips the delete, and
            // throwOnMissingValue is off.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (UnauthorizedAccessException) { } // left behind; the token expires in minutes anyway
    }
}
