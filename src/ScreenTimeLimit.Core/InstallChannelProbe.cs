/*
 * Decides whether the app runs as a packaged Store install or as an MSI install, by asking Windows
 * for the current package's full name.
 */
using System.Runtime.InteropServices;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

/// Store / MSI classification of the running install.
public static class InstallChannelProbe
{
    public const int ErrorSuccess = 0;
    public const int ErrorInsufficientBuffer = 122;
    public const int AppModelErrorNoPackage = 15700;

    [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(
        ref uint packageFullNameLength,
        char[]? packageFullName
    );

    public static InstallChannel Detect()
    {
        if (!OperatingSystem.IsWindows()) return InstallChannel.Msi;

        try
        {
            uint length = 0;
            // With a zero length and no buffer, a packaged process gets ErrorInsufficientBuffer
            // and an unpackaged one gets AppModelErrorNoPackage, so the return code alone decides.
            return FromPackageLookup(GetCurrentPackageFullName(ref length, null));
        }
        catch (Exception ex) when (
            ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // If the API entry point or its DLL is absent, the install is treated as MSI.
            return InstallChannel.Msi;
        }
    }

    /// Visible for unit tests (no P/Invoke in CI).
    public static InstallChannel FromPackageLookup(int win32Result) =>
        win32Result is ErrorSuccess or ErrorInsufficientBuffer
            ? InstallChannel.Store
            : InstallChannel.Msi;
}
