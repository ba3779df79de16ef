namespace ScreenTimeLimit.Core;

/// Win32 Installer concurrency signal: the global MSI execute mutex.
public static class InstallerActivity
{
    public const string ExecuteMutexName = "Global\\_MSIExecute";

    public static bool IsBusy(string mutexName = ExecuteMutexName)
    {
        try
        {
            if (Mutex.TryOpenExisting(mutexName, out var m))
            {
                // Only the mutex's existence matters, so the handle is closed at once and never
                // waited on.
                m.Dispose();
                return true;
            }

            // No mutex means no installer is running.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // msiexec running, but our process lacks rights on the *global* mutex —
            // a live installer is exactly what this branch reports as busy.
            return true;
        }
    }
}
