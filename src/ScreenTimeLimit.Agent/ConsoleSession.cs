/*
 * Disconnects a Windows session by id on the local server, throwing a Win32Exception with the last
 * error code when the call fails.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ScreenTimeLimit.Agent;

[SupportedOSPlatform("windows")]
internal static class ConsoleSession
{
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSDisconnectSession(nint server, uint sessionId, bool wait);

    public static void Disconnect(int sessionId)
    {
        if (!WTSDisconnectSession(IntPtr.Zero, (uint)sessionId, false))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }
}
