using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Agent;

[SupportedOSPlatform("windows")]
internal static class SystemProbe
{
    // GetTokenInformation's TokenElevationType information class (the winnt.h TOKEN_INFORMATION_CLASS enum).
    private const int TokenElevationTypeClass = 18;

    /// <summary>Monotonic clock from the unbiased interrupt time; falls back to the system tick count.</summary>
    public static TimeSpan AwakeTime() =>
        QueryUnbiasedInterruptTime(out var unbiased) ? TimeSpan.FromTicks((long)unbiased) : TimeSpan.FromMilliseconds(Environment.TickCount64);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("kernel32.dll")]
    private static extern bool QueryUnbiasedInterruptTime(out ulong unbiasedTime);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int infoLength, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    public static int IdleSeconds()
    {
        // cbSize has to be set before the call, or GetLastInputInfo fails.
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info))
        {
            // A failed query counts as no idle time, so it never makes the user look idle.
            return 0;
        }
        // Both values are 32-bit millisecond counters, and int subtraction stays right across the
        // wrap. For example, TickCount 5 and dwTime 4294966301 (int -995) give 1000 ms, which is 1
        // s.
        var tickDiff = Environment.TickCount - (int)info.dwTime; // wraps like the system tick counter
        // The clamp keeps an input stamped after the TickCount read from reporting negative idle
        // time.
        return Math.Max(0, tickDiff / 1000);
    }

    /// <summary>Whether a session is attached to the physical console.</summary>
    public static bool IsConsoleSessionActive() => WTSGetActiveConsoleSessionId() != uint.MaxValue;

    /// <summary>The id of the session attached to the physical console; null when there is none.</summary>
    public static int? ActiveConsoleSessionId()
    {
        var session = WTSGetActiveConsoleSessionId();
        return session == uint.MaxValue ? null : (int)session;
    }

    public static string MachineName => Environment.MachineName;

    public static string OsVersion => RuntimeInformation.OSDescription;

    /// <summary>IANA time zone identifier of the local zone.</summary>
    public static string IanaTimeZone()
    {
        var local = TimeZoneInfo.Local;
        if (local.HasIanaId)
        {
            return local.Id;
        }
        // With no IANA mapping, the Windows id is returned as it stands, so the result is not
        // always an IANA id.
        return TimeZoneInfo.TryConvertWindowsIdToIanaId(local.Id, out var iana) ? iana : local.Id;
    }

    /// <summary>Whether the console user is an administrator, from the group check and the token's elevation type.</summary>
    public static bool ConsoleUserIsAdmin()
    {
        var session = WTSGetActiveConsoleSessionId();
        if (session == uint.MaxValue || !WTSQueryUserToken(session, out var token)) // 0xFFFFFFFF = none
        {
            return false;
        }
        try
        {
            // From here on the token handle is closed in the finally block on every path,
            // including the caught exceptions.
            using var identity = new WindowsIdentity(token);
            var inRole = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            // Both the group check and the token's elevation type go to OsAccountAdmin.Classify,
            // which makes the decision.
            return OsAccountAdmin.Classify(inRole, ElevationOf(token));
        }
        catch (Exception ex) when (ex is ArgumentException or System.Security.SecurityException or UnauthorizedAccessException)
        {
            return false; // unreadable token: claim nothing
        }
        finally
        {
            CloseHandle(token);
        }
    }

    private static TokenElevation ElevationOf(nint token)
    {
        // The information is read into one int, the size of the elevation-type value.
        if (!GetTokenInformation(token, TokenElevationTypeClass, out var elevation, sizeof(int), out _))
        {
            return TokenElevation.Default; // unreadable: treated as an unsplit token, where the group check decides
        }
        return (TokenElevation)elevation;
    }

    /// <summary>The console user's SID, read from the session's user token; null when no user is logged on.</summary>
    public static string? ConsoleUserSid()
    {
        var session = WTSGetActiveConsoleSessionId();
        if (session == uint.MaxValue || !WTSQueryUserToken(session, out var token))
        {
            return null;
        }
        try
        {
            using var identity = new WindowsIdentity(token);
            // A token whose identity carries no user SID yields null as well.
            return identity.User?.Value;
        }
        catch (Exception ex) when (ex is ArgumentException or System.Security.SecurityException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>
    /// Field order and sizes mirror the native LASTINPUTINFO. dwTime is the tick count at the last
    /// input.
    /// </summary>
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
}
