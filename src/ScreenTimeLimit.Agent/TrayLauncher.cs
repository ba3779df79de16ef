/*
 * Starts the tray executable in the session attached to the physical console, using that session
 * user's token and the interactive desktop; it also finds and stops tray processes by name.
 * LaunchInActiveSession copies the session token into a primary token, builds the user's
 * environment from it and calls CreateProcessAsUser. Every token, handle and environment block it
 * obtains is released in nested finally blocks. It returns quietly when there is no console
 * session or no token, and throws only when process creation itself fails.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// Starts the tray app in the active console session under the console user's own token,
/// on the interactive desktop.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class TrayLauncher
{
    /// <summary>
    /// Process name without the .exe extension, as Process.GetProcessesByName expects; StopAll and
    /// IsRunningInActiveSession both match on it.
    /// </summary>
    private const string TrayProcessName = "ScreenTimeLimit.Tray";
    /// <summary>
    /// Asks DuplicateTokenEx for as much access as the source token allows.
    /// </summary>
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    /// <summary>
    /// Needed because the block from CreateEnvironmentBlock is UTF-16.
    /// </summary>
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const int SecurityImpersonation = 2;
    /// <summary>
    /// CreateProcessAsUser needs a primary token, so the session token is duplicated with this
    /// type.
    /// </summary>
    private const int TokenPrimary = 1;

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint existingToken, uint desiredAccess, nint tokenAttributes,
        int impersonationLevel, int tokenType, out nint newToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint env, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint env);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(nint token, string? applicationName, string? commandLine,
        nint processAttributes, nint threadAttributes, bool inheritHandles, uint creationFlags, nint environment,
        string? currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    public static void StopAll() => ProcessStopper.StopAll(TrayProcessName);

    /// <summary>Whether a tray process already runs in the active console session, so the update bridge is delivered and not launched again.</summary>
    public static bool IsRunningInActiveSession()
    {
        var session = WTSGetActiveConsoleSessionId();
        // uint.MaxValue means no session is attached to the console, for example while it is
        // switching.
        if (session == uint.MaxValue)
        {
            return false;
        }
        // Each process object is disposed in the finally block, which also runs on the early
        // return.
        foreach (var process in Process.GetProcessesByName(TrayProcessName))
        {
            try
            {
                // Reading SessionId throws InvalidOperationException once the process has exited.
                if (process.SessionId == (int)session)
                {
                    return true;
                }
            }
            catch (InvalidOperationException) { } // the process exited under us
            finally
            {
                process.Dispose();
            }
        }
        return false;
    }

    public static void LaunchInActiveSession(string trayExePath)
    {
        var session = WTSGetActiveConsoleSessionId();
        if (session == uint.MaxValue)
        {
            return; // nobody logged on locally
        }
        // Fails when the session has no logged-on user or the caller lacks the privilege the call
        // requires; the launch is then skipped without an error.
        if (!WTSQueryUserToken(session, out var userToken))
        {
            return;
        }
        // Declared outside the try so the outer finally can destroy it, even when token
        // duplication fails.
        var environment = nint.Zero;
        try
        {
            if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, nint.Zero, SecurityImpersonation, TokenPrimary, out var childToken))
            {
                return;
            }
            try
            {
                // The result is not checked: on failure environment stays zero, and
                // CreateProcessAsUser then gives the child the caller's environment instead of the
                // user's.
                CreateEnvironmentBlock(out environment, childToken, false);
                // winsta0\default is the interactive window station's default desktop, where the
                // user can see the tray.
                var startupInfo = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
                // The executable is passed as the application name with no command line, and the
                // working directory is the executable's own folder.
                if (!CreateProcessAsUser(childToken, trayExePath, null, nint.Zero, nint.Zero, false,
                        CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, environment, Path.GetDirectoryName(trayExePath),
                        ref startupInfo, out var processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // The child keeps running after its handles are closed; the launcher keeps no
                // reference to it.
                CloseHandle(processInfo.hProcess);
                CloseHandle(processInfo.hThread);
            }
            finally
            {
                CloseHandle(childToken);
            }
        }
        finally
        {
            // Zero when the environment block was never created, so there is nothing to destroy.
            if (environment != nint.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }
            CloseHandle(userToken);
        }
    }

#pragma warning disable CA1815 // overriding Equals on this layout-only struct is not needed and not meaningful
    /// <summary>
    /// Fields mirror the Win32 STARTUPINFO layout in order and size; cb is set to the marshalled
    /// size, and strings are passed as UTF-16 pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }
#pragma warning restore CA1815
}
