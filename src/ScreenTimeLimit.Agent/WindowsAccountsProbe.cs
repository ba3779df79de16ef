/*
 * Builds the list of local accounts to supervise. It enumerates normal user accounts page by page
 * through NetUserEnum level 20 and keeps those that LocalAccounts.IsPersonAccount accepts, given
 * their numeric id, their flags and whether the sign-in screen hides them. Each kept account is
 * resolved to its SID and recorded with its display name and whether it belongs to the local
 * Administrators group, directly or through nested groups. The group name and the hidden-name set
 * are read once per List call, before enumeration starts.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Microsoft.Win32;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// Lists the local Windows accounts that are supervision targets, read through `NetUserEnum`
/// level 20, which is read-only and has no SAM side effects. Whether an account is hidden from the sign-in
/// screen (`SpecialAccounts\UserList`) is part of the person-account check.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsAccountsProbe
{
    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserEnum(string? server, int level, int filter, out nint buffer,
        int prefMaxLen, out int entriesRead, out int totalEntries, ref int resumeHandle);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetLocalGroups(string? server, string user, int level, int flags,
        out nint buffer, int prefMaxLen, out int entriesRead, out int totalEntries);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    /// <summary>
    /// NetUserEnum returns 234 while more entries remain; the resume handle then continues the
    /// enumeration.
    /// </summary>
    private const int NerrSuccess = 0;
    private const int ErrorMoreData = 234;
    private const int FilterNormalAccount = 2;
    /// <summary>
    /// -1 lets the API allocate a buffer as large as the data needs.
    /// </summary>
    private const int MaxPreferredLength = -1;
    /// <summary>
    /// Includes groups the user belongs to through other groups, not only direct memberships.
    /// </summary>
    private const int LgIncludeIndirect = 1;

    public static IReadOnlyList<OsAccount> List()
    {
        var adminGroup = AdministratorsGroupName();
        var hiddenFromSignIn = HiddenFromSignIn();
        var accounts = new List<OsAccount>();
        // EnumerateUsers is lazy: a failing NetUserEnum status throws a Win32Exception here,
        // mid-loop, and no partial list is returned.
        foreach (var (name, fullName, flags, userId) in EnumerateUsers())
        {
            if (!LocalAccounts.IsPersonAccount(userId, flags, hiddenFromSignIn.Contains(name)))
            {
                continue;
            }
            string sid;
            try
            {
                // Qualifying the name with the machine name resolves the local account rather than
                // a domain account of the same name; names that do not map are skipped.
                sid = new NTAccount(Environment.MachineName, name).Translate(typeof(SecurityIdentifier)).Value;
            }
            catch (IdentityNotMappedException)
            {
                continue;
            }
            // IsInGroup compares group names, which is why the localized Administrators name is
            // resolved first.
            accounts.Add(new OsAccount(sid, LocalAccounts.DisplayName(name, fullName), IsInGroup(name, adminGroup)));
        }
        return accounts;
    }

    /// Accounts the operating system hides from its own sign-in screen: value 0 under
    /// <c>SpecialAccounts\UserList</c>. Other values (1 = explicitly shown) are visible accounts.
    private static HashSet<string> HiddenFromSignIn()
    {
        // Account names are matched ignoring case.
        var hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList");
        if (key is null)
        {
            return hidden;
        }
        foreach (var name in key.GetValueNames())
        {
            // Only DWORD values come back as int, so a string value of "0" does not hide an
            // account.
            if (key.GetValue(name) is int value && value == 0)
            {
                hidden.Add(name);
            }
        }
        return hidden;
    }

    /// The locale-dependent name of the local `Administrators` group, resolved from its well-known SID:
    /// the domain part (`BUILTIN\`) is stripped, leaving the group name.
    private static string AdministratorsGroupName()
    {
        // On an English system this yields "BUILTIN\Administrators", which the code below turns
        // into "Administrators".
        var fq = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
            .Translate(typeof(NTAccount)).Value;
        var slash = fq.IndexOf('\\');
        return slash >= 0 ? fq[(slash + 1)..] : fq;
    }

    /// One enumeration entry: name, full name, flags, numeric user id.
    private static IEnumerable<(string Name, string FullName, int Flags, int UserId)> EnumerateUsers()
    {
        // Carried across calls so each NetUserEnum continues where the previous page ended; 0
        // starts from the beginning.
        var resume = 0;
        int status;
        do
        {
            status = NetUserEnum(null, 20, FilterNormalAccount, out var buffer, MaxPreferredLength,
                out var read, out _, ref resume);
            if (status != NerrSuccess && status != ErrorMoreData)
            {
                throw new Win32Exception(status);
            }
            try
            {
                var size = Marshal.SizeOf<UserInfo20>();
                for (var i = 0; i < read; i++)
                {
                    // Entries lie back to back, so entry i starts i struct sizes past the buffer
                    // start.
                    var info = Marshal.PtrToStructure<UserInfo20>(buffer + i * size);
                    yield return (info.Name, info.FullName, (int)info.Flags, (int)info.UserId);
                }
            }
            finally
            {
                // Runs even if the caller stops early, because foreach disposes the iterator and
                // that executes this finally.
                NetApiBufferFree(buffer);
            }
        } while (status == ErrorMoreData);
    }

    private static bool IsInGroup(string user, string group)
    {
        // Level 0 returns an array of pointers, one per group name string.
        var status = NetUserGetLocalGroups(null, user, 0, LgIncludeIndirect,
            out var buffer, MaxPreferredLength, out var entries, out _);
        if (status != NerrSuccess)
        {
            // Any failure is treated as not an administrator.
            return false;
        }
        try
        {
            var pointerSize = Marshal.SizeOf<nint>();
            for (var i = 0; i < entries; i++)
            {
                // Each element is a pointer to a UTF-16 group name, read one pointer width apart.
                var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer + i * pointerSize));
                if (string.Equals(name, group, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        finally
        {
            NetApiBufferFree(buffer);
        }
    }

    /// <summary>
    /// Field order matches the native level 20 record: name, full name, comment, flags, user id,
    /// with strings marshalled as UTF-16 pointers.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo20
    {
        public string Name;
        public string FullName;
        public string Comment;
        public uint Flags;
        public uint UserId; // USER_INFO_20.usri20_user_id
    }
}
