/*
 * Simulates the backend: each scenario name maps to a fixed StateMessage stamped with the time
 * passed to the constructor. Load swaps that state in and raises Changed. The async requests
 * record themselves in Log, wait briefly, then answer from the code, sid or current scenario.
 * Connecting, choosing an account, retrying and confirming each replace State with a modified copy
 * and raise Changed. Only "diag-service" marks the service unreachable.
 */
namespace ScreenTimeLimit.Tray.Ui;

using System.Runtime.Versioning;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Core.Models;

/// <summary>
/// A scripted <see cref="IUiBackend"/> for the developer simulation mode: the unlinked and linked scenarios
/// without a user-space service or a server.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class SimBackend : IUiBackend
{
    /// <summary>
    /// Only this code connects; "TOOMNY" and "NETERR" give their own failures and any other code
    /// gives LINK_INVALID.
    /// </summary>
    public const string ValidCode = "K7P4MX";

    /// <summary>
    /// Same sid as the "Family" entry in SimAccounts, so choosing that account always fails with
    /// ACCOUNT_ASSIGNED.
    /// </summary>
    public const string TakenSid = "S-1-5-21-77-77-77-1006";

    /// <summary>
    /// Names Load accepts. Build also knows "choose-account", which only Accept uses, and throws
    /// for anything else.
    /// </summary>
    public static readonly string[] ScenarioNames =
    [
        "starting", "first-install", "unlinked", "connecting", "choose-account", "choose-account-many",
        "choose-account-empty", "choose-account-failed", "setup-complete", "home-a", "home-b", "home-c",
        "home-d", "home-offline", "home-noname", "home-ru", "home-extra", "home-extra-locked", "diag-server",
        "diag-internet", "diag-service", "diag-server-ru",
    ];

    public static readonly AccountOption[] SimAccounts =
    [
        new("S-1-5-21-77-77-77-1004", "Andrei", false),
        new("S-1-5-21-77-77-77-1001", "Sam Carter", true),
        new("S-1-5-21-77-77-77-1006", "Family", false),
    ];

    // The many-accounts scenario offers three more; a pick from any scenario is named from this list.
    static readonly AccountOption[] ManyAccounts =
    [
        .. SimAccounts,
        new AccountOption("S-1-5-21-77-77-77-1007", "Maria", false),
        new AccountOption("S-1-5-21-77-77-77-1008", "Konstantin Konstantinopolsky-Wolfeschlegelsteinhausen", true),
        new AccountOption("S-1-5-21-77-77-77-1009", "Zoe", false),
    ];

    /// <summary>
    /// AsOf and LastSyncAt of every built state come from this fixed time; only Retry moves AsOf
    /// forward.
    /// </summary>
    readonly DateTimeOffset _now;
    /// <summary>
    /// Drives RequestAccountsAsync. Accept does not change it, so the account list after a connect
    /// depends on the scenario loaded before.
    /// </summary>
    string _scenario = "starting";

    public SimBackend(DateTimeOffset now) => _now = now;

    public List<string> Log { get; } = [];

    public StateMessage? State { get; private set; }

    public bool ServiceReachable { get; private set; } = true;

    public event Action? Changed;

    public void Load(string scenario)
    {
        _scenario = scenario;
        ServiceReachable = scenario != "diag-service";
        // Null for "starting", so the UI gets no state at all.
        State = Build(scenario, _now);
        // Raised on the caller's thread, unlike the event raised by Retry.
        Changed?.Invoke();
    }

    public async Task<ConnectResultMessage> ConnectAsync(string code)
    {
        Log.Add("connect:" + code);
        await Task.Delay(150);
        return code switch
        {
            ValidCode => Accept(),
            "TOOMNY" => new ConnectResultMessage(false, "TOO_MANY_ATTEMPTS"),
            "NETERR" => new ConnectResultMessage(false, "NETWORK_ERROR"),
            _ => new ConnectResultMessage(false, "LINK_INVALID"),
        };
    }

    public void Retry()
    {
        Log.Add("retry");
        // Fire-and-forget: Changed is raised later from a thread-pool thread, and nothing happens
        // when State is null.
        _ = Task.Run(async () =>
        {
            await Task.Delay(400);
            if (State is { } current)
            {
                // pretend the service refreshed and re-pushed: a newer AsOf
                State = current with { AsOf = current.AsOf.AddSeconds(1) };
                Changed?.Invoke();
            }
        });
    }

    public void ConfirmationShown()
    {
        Log.Add("confirmationShown");
        // With no state there is nothing to clear, and Changed is not raised.
        if (State is { } current)
        {
            State = current with { ConfirmationPending = false };
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The first simulated account stands for the signed-in user.
    /// </summary>
    public string CurrentUserSid => SimAccounts[0].Sid;

    public async Task<AccountsMessage> RequestAccountsAsync()
    {
        Log.Add("accounts");
        await Task.Delay(120);
        // Every scenario not listed here gets the three SimAccounts.
        return _scenario switch
        {
            "choose-account-empty" => new AccountsMessage(true, []),
            "choose-account-many" => new AccountsMessage(true, ManyAccounts),
            "choose-account-failed" => new AccountsMessage(false, []),
            _ => new AccountsMessage(true, SimAccounts),
        };
    }

    public async Task<ChooseAccountResultMessage> ChooseAccountAsync(string sid)
    {
        Log.Add("choose:" + sid);
        await Task.Delay(150);
        // Checked before the lookup, so the taken sid never changes State.
        if (sid == TakenSid)
        {
            return new ChooseAccountResultMessage(false, "ACCOUNT_ASSIGNED", null);
        }

        // First throws InvalidOperationException for a sid outside ManyAccounts. Looking it up
        // here lets picks from either list get a name.
        var name = ManyAccounts.First(a => a.Sid == sid).Name;
        if (State is { } current)
        {
            // State changes only when one exists, but the result reports success either way.
            State = current with { AccountChoicePending = false, ChildAccountName = name };
            Changed?.Invoke();
        }

        return new ChooseAccountResultMessage(true, null, name);
    }

    /// <summary>
    /// Fixed report values, the same in every scenario.
    /// </summary>
    public Task<DiagnosticsReportMessage> RequestReportAsync() => Task.FromResult(new DiagnosticsReportMessage(
        "0.0.1",
        "Microsoft Windows 10.0.19045",
        "6f1c2c1e-0000-4000-8000-000000000001",
        ["2026-09-19 12:00:00Z Warning HeartbeatWorker: heartbeat cycle failed [HttpRequestException: boom]"]));

    ConnectResultMessage Accept()
    {
        // Moves to the account-choice state while _scenario keeps its old value.
        State = Build("choose-account", _now);
        Changed?.Invoke();
        return new ConnectResultMessage(true);
    }

    static StateMessage? Build(string scenario, DateTimeOffset t0)
    {
        // Default hours for Linked when none are given.
        AllowedHours window = new("WINDOW", "08:00", "21:00");
        AllowedHours allDay = new("ALLOWED_ALL_DAY", null, null);
        // Scenarios that need no Linked state return here, before the local builders.
        switch (scenario)
        {
            case "starting":
                return null;
            case "first-install":
                return Unlinked(PairingStatus.Unpaired);
            case "unlinked":
                return Unlinked(PairingStatus.Unpaired, revoked: true);
            case "connecting":
                return Unlinked(PairingStatus.Connecting);
        }

        // A remaining of -1 means derive it as limit - used. The defaults give 10800 - 5880 = 4920
        // seconds, and a null limit gives a null result. ChildAccountName is null while an account
        // choice is pending.
        StateMessage Linked(
            long? limit = 10800,
            AllowedHours? hours = null,
            string? name = "Andrei",
            bool confirmation = false,
            LinkStatus server = LinkStatus.Ok,
            LinkStatus internet = LinkStatus.Ok,
            string? error = null,
            string verdict = "ALLOWED",
            string? reason = null,
            bool protection = true,
            string? locale = null,
            long used = 5880,
            long? remaining = -1,
            bool accountPending = false,
            string? account = "Andrei") => new(
            Verdict: verdict,
            Reason: reason,
            RemainingSeconds: remaining == -1 ? limit - used : remaining,
            UsedSecondsToday: used,
            DailyLimitSecondsToday: limit,
            AllowedHoursToday: hours ?? window,
            NextChangeAt: null,
            Timezone: "Europe/Berlin",
            ShowOverlay: false,
            Enforcing: false,
            Connected: true,
            AsOf: t0,
            Locale: locale,
            Pairing: PairingStatus.Paired,
            ConfirmationPending: confirmation,
            ChildName: name,
            Internet: internet,
            Server: server,
            LastSyncAt: t0,
            LastErrorCode: error,
            ProtectionActive: protection,
            ParentUnlockAvailable: false,
            ParentSessionSeconds: null,
            UnlockLockedForSeconds: 0,
            AccountChoicePending: accountPending,
            ChildAccountName: accountPending ? null : account,
            ComputerName: "DESKTOP-7F3K2L",
            RegistrationRevoked: false);

        // An unlinked state has no limits, hours or sync time and shows as not connected. Only the
        // pairing status and the revoked flag vary.
        StateMessage Unlinked(PairingStatus status, bool revoked = false) => new(
            Verdict: "ALLOWED",
            Reason: null,
            RemainingSeconds: null,
            UsedSecondsToday: 0,
            DailyLimitSecondsToday: null,
            AllowedHoursToday: null,
            NextChangeAt: null,
            Timezone: "Europe/Berlin",
            ShowOverlay: false,
            Enforcing: false,
            Connected: false,
            AsOf: t0,
            Locale: null,
            Pairing: status,
            ConfirmationPending: false,
            ChildName: null,
            Internet: LinkStatus.Ok,
            Server: LinkStatus.Ok,
            LastSyncAt: null,
            LastErrorCode: null,
            ProtectionActive: true,
            ParentUnlockAvailable: false,
            ParentSessionSeconds: null,
            UnlockLockedForSeconds: 0,
            AccountChoicePending: false,
            ChildAccountName: null,
            ComputerName: null,
            RegistrationRevoked: revoked);

        switch (scenario)
        {
            case "choose-account":
            case "choose-account-many":
            case "choose-account-empty":
            case "choose-account-failed":
                return Linked(confirmation: true, accountPending: true);
            // linked, child account already chosen
            case "setup-complete":
                return Linked(confirmation: true);
            case "home-a":
                return Linked(hours: window);
            case "home-b":
                return Linked(hours: allDay);
            case "home-c":
                // The first positional argument is the limit, so the day is unlimited and
                // remaining becomes null.
                return Linked(null, hours: window);
            case "home-d":
                return Linked(null, hours: allDay);
            case "home-offline":
                return Linked(server: LinkStatus.Down, error: "SERVER_UNREACHABLE");
            case "home-noname":
                return Linked(name: null);
            case "home-ru":
                return Linked(locale: "ru");
            case "home-extra":
                // The remaining value is passed in explicitly. Deriving it would give 7500 - 10800
                // = -3300.
                return Linked(7500, used: 10800, remaining: 1200);
            case "home-extra-locked":
                // An explicit null, not -1, so remaining stays null instead of being derived.
                return Linked(7500, reason: "LIMIT_REACHED", verdict: "LOCK", used: 14700, remaining: null);
            case "diag-server":
                return Linked(server: LinkStatus.Down, verdict: "LOCK", error: "SERVER_UNREACHABLE", reason: "NO_CONNECTION");
            case "diag-internet":
                return Linked(server: LinkStatus.Down, internet: LinkStatus.Down, verdict: "LOCK", error: "NO_INTERNET", reason: "NO_CONNECTION");
            case "diag-service":
                // An ordinary linked state; Load alone marks the service unreachable for this
                // scenario.
                return Linked();
            case "diag-server-ru":
                return Linked(server: LinkStatus.Down, verdict: "LOCK", error: "SERVER_UNREACHABLE", reason: "NO_CONNECTION", locale: "ru");
            default:
                // Load passes names straight through, so an unknown name fails there before State
                // or Changed are touched.
                throw new ArgumentException($"unknown scenario '{scenario}'");
        }
    }
}
