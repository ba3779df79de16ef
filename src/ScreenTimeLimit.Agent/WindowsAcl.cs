using System.Diagnostics;
using System.Runtime.Versioning;

namespace ScreenTimeLimit.Agent;

/// <summary>Restricts the installation directory the way the installer does: SYSTEM and the local administrators keep full control.</summary>
[SupportedOSPlatform("windows")]
internal static class WindowsAcl
{
    public static void RestrictToSystemAndAdministrators(string path)
    {
        // S-1-5-18 = SYSTEM, 544 = BUILTIN\Administrators — well-known SIDs, language-independent.
        var rights = Directory.Exists(path) ? "(OI)(CI)F" : "F"; // only the top level is tightened, not the whole tree
        // /inheritance:r drops inherited entries and /grant:r replaces existing grants, so only
        // SYSTEM and Administrators remain. TrimEnd keeps a trailing backslash from escaping the
        // closing quote.
        Run($"\"{path.TrimEnd('\\')}\" /inheritance:r /grant:r *S-1-5-18:{rights} *S-1-5-32-544:{rights}");
    }

    private static void Run(string arguments)
    {
        var psi = new ProcessStartInfo("icacls", arguments) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(psi);
        if (process is null)
        {
            return;
        }
        // The wait is bounded, so a hung icacls hands control back after ten seconds instead of
        // blocking the caller.
        process.WaitForExit(10_000);
    }
}
