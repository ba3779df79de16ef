namespace ScreenTimeLimit.Core;

// A local Windows account the child can be assigned: the agent lists the accounts for the
// tray's account choice and reports them with the heartbeat. Pure policy - which
// accounts count (human, not the service accounts) and how they're named.
public static class LocalAccounts
{
    /// <summary>
    /// Bits of the Windows user-account flags: account disabled, and normal user account.
    /// </summary>
    public const int UfAccountDisable = 0x0002;
    public const int UfNormalAccount = 0x0200;

    // Well-known built-in account RIDs: Guest, DefaultAccount, WDAGUtilityAccount.
    private static readonly HashSet<int> ServiceRids = [501, 503, 504];

    /// Human account: active, not hidden from the sign-in screen, not a service account.
    public static bool IsPersonAccount(int rid, int flags, bool hiddenFromSignIn = false) =>
        !hiddenFromSignIn && (flags & UfNormalAccount) != 0 && (flags & UfAccountDisable) == 0 &&
        !ServiceRids.Contains(rid);

    /// <summary>
    /// A blank or whitespace-only full name falls back to the user name. A full name is trimmed;
    /// the user name is not.
    /// </summary>
    public static string DisplayName(string userName, string? fullName) =>
        string.IsNullOrWhiteSpace(fullName) ? userName : fullName.Trim();
}
