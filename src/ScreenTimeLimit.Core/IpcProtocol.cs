using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json;

namespace ScreenTimeLimit.Core;

/// <summary>The agent's state (Agent -> UI).</summary>
public sealed record StateMessage(
    string        Verdict,
    string        Reason,
    long?         RemainingSeconds,
    long          UsedSecondsToday,
    long?         DailyLimitSecondsToday,
    Models.AllowedHours AllowedHoursToday,
    DateTimeOffset? NextChangeAt,
    string        Timezone,
    bool          ShowOverlay,
    bool          Enforcing,
    bool          Connected,
    DateTimeOffset AsOf,
    string?       Locale = null,
    PairingStatus Pairing = PairingStatus.Paired,
    bool          ConfirmationPending = false,
    string?       ChildName = null,
    LinkStatus    Internet = LinkStatus.Unknown,
    LinkStatus    Server = LinkStatus.Unknown,
    DateTimeOffset? LastSyncAt = null,
    string?       LastErrorCode = null,
    bool          ProtectionActive = true,
    bool          ParentUnlockAvailable = false,
    long?         ParentSessionSeconds = null,
    long          UnlockLockedForSeconds = 0,
    bool          AccountChoicePending = false,
    string?       ChildAccountName = null,
    string?       ComputerName = null,
    bool          RegistrationRevoked = false);
/// <summary>Asks the tray to lock the workstation (Agent -> UI).</summary>
public sealed record LockMessage;

/// <summary>One OS account to choose from (Agent → UI).</summary>
public sealed record AccountOption(string Sid, string Name, bool Administrator);
/// <summary>The agent's answer: the list of OS accounts (Agent → UI).</summary>
public sealed record AccountsMessage(bool Ok, IReadOnlyList<AccountOption> Accounts);
