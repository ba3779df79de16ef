/*
 * Runs a Windows Installer package over the running program. It stops every tray process first,
 * then starts msiexec silently with a verbose log in the update directory, waits for it to exit
 * and returns its exit code to the caller.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Agent;

/// <summary>Hands the new package to <c>msiexec</c> and waits for it.</summary>
[SupportedOSPlatform("windows")]
internal sealed class MsiUpdateInstaller(ILogger log, string updateDirectory) : IUpdateInstaller
{
    public async Task<int> InstallAsync(string msiPath, CancellationToken ct)
    {
        TrayLauncher.StopAll(); // the assemblies are in use while the tray runs

        var msiexecLog = Path.Combine(updateDirectory, "msiexec.log");
        // msiexec is taken by full path from the system directory rather than looked up on the
        // search path, and no console window is created.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe")) { UseShellExecute = false, CreateNoWindow = true };
        // Each ArgumentList entry is quoted separately, so package and log paths containing spaces
        // arrive whole; /qn shows no UI, /l*v writes a verbose log, and /norestart with
        // REBOOT=ReallySuppress keeps the installer from restarting the machine.
        psi.ArgumentList.Add("/i");
        psi.ArgumentList.Add(msiPath);
        psi.ArgumentList.Add("/qn");
        psi.ArgumentList.Add("/norestart");
        psi.ArgumentList.Add("/l*v");
        psi.ArgumentList.Add(msiexecLog);
        psi.ArgumentList.Add("REBOOT=ReallySuppress");

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("msiexec did not start");
        log.LogInformation("self-update: msiexec started (pid {Pid}), log {Log}", process.Id, msiexecLog);
        // Cancelling ct ends this wait with OperationCanceledException but does not stop msiexec.
        await process.WaitForExitAsync(ct);
        log.LogWarning("self-update: msiexec exited with {Code} while this service is still running", process.ExitCode);
        return process.ExitCode;
    }
}
