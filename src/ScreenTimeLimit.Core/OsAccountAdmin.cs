namespace ScreenTimeLimit.Core;

// Device-wide reachability of the remote OS-account unlock: remote
// unlock resolves an OS password against the selected account and signs in
// against the device's DESKTOP (`WinSta0\Default`), so it also does what
// typing that password at the sign-in screen does - switch to the account's
// session. An administrator is exactly who can do that on their own (sign-in screen, Win+L);
// a standard account can only sign into a desktop of their own, so neither the
// remote attempt nor (for now) the lock-screen account chooser should reach them.
public static class OsAccountAdmin
{
    /// CheckTokenMembership's verdict OR'd with whether the session token is a UAC split token:
    /// a Full or Limited elevation type only exists for administrators, even where the filtered
    /// token leaves the Administrators SID out of the membership check. Default means no split
    /// token, where the membership check alone decides.
    public static bool Classify(bool inAdministratorsGroup, TokenElevation elevation) =>
        inAdministratorsGroup || elevation != TokenElevation.Default;
}
