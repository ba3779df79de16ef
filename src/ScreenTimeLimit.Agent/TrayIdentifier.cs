using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// A pipe-connection criterion good enough to be accepted only for the Agent's own tray child:
/// the connected client's session, and — because the name does not prove who created it — its process,
/// which has to be the very executable the Agent launched. The name stays a desynchronisation guard.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class TrayIdentifier
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientSessionId(nint pipe, out uint sessionId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(nint process, int flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    /// <param name="requiredTrayExe">
    /// The full path the connected process must have; null accepts any process in an accepted session —
    /// only a pipe no one will ever hand to a child (the online installation's bridge).
    /// </param>
    public static Func<NamedPipeServerStream, int?> For(string? requiredTrayExe) => pipe =>
    {
        var handle = pipe.SafePipeHandle.DangerousGetHandle();
        // If the client's session cannot be read, the connection is refused.
        if (!GetNamedPipeClientSessionId(handle, out var session))
        {
            return null;
        }
        if (requiredTrayExe is not null
            && (!GetNamedPipeClientProcessId(handle, out var processId)
                || ImagePath(processId) is not { } imagePath
                || !string.Equals(Path.GetFullPath(imagePath), Path.GetFullPath(requiredTrayExe), StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        return (int)session;
    };

    // The image path as the process itself reports it is the only credential a pipe connection carries; a
    // process that cannot be opened for limited-information query is not our tray child.
    private static string? ImagePath(uint pid)
    {
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (handle == nint.Zero)
        {
            return null;
        }
        try
        {
            // An image path longer than 1024 characters makes the query fail, so that client is
            // refused.
            var buffer = new StringBuilder(1024);
            var size = buffer.Capacity;
            // size goes in as the buffer capacity and comes back as the number of characters
            // written, without the terminator.
            return QueryFullProcessImageName(handle, 0, buffer, ref size) ? buffer.ToString(0, size) : null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }
}
