using System.ComponentModel;
using System.Diagnostics;

namespace ScreenTimeLimit.Agent;

/// <summary>Ends every process of a name, waiting briefly for each, so its files can be replaced.</summary>
internal static class ProcessStopper
{
    public static void StopAll(string processName)
    {
        foreach (var process in Process.GetProcessesByName(processName))
        {
            try
            {
                process.Kill();
                // At most five seconds per process. One that outlives the wait is left running,
                // and its files may still be locked.
                process.WaitForExit(5_000);
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                // Already gone, or not ours to end.
            }
            finally
            {
                process.Dispose();
            }
        }
    }
}
