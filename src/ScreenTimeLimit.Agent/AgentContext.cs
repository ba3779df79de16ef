using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// What the agent's services share: the pairing, the verdict, the status the tray is shown, the
/// trays' sessions and the enforcement policy, and the two signals between the services (a
/// heartbeat wanted now; a state or lock for the trays). Windows-only probes are reached only on
/// Windows; elsewhere the portable parts decide.
/// </summary>
public sealed class AgentContext
{
    /// <summary>Off Windows there are no session ids to tell trays apart: every tray is the console's.</summary>
    public const int LocalSession = 0;

    private readonly SemaphoreSlim _heartbeatNow = new(0, 1);

    /// <summary>Run on each state file before it is moved into place: on Windows the child must not
    /// read the device secret or the unlock keys, and so make parent codes.</summary>
    public static readonly Action<string>? Harden =
        OperatingSystem.IsWindows() ? WindowsAcl.RestrictToSystemAndAdministrators : null;

    public AgentContext(IOptions<AgentOptions> options, IHttpClientFactory http, UnlockManager unlocks)
    {
        Options = options.Value;
        Unlocks = unlocks;
        Api = new RemoteApiClient(http, options);
        var identities = new FileDeviceIdentityStore(Options.DeviceFilePath, Harden);
        IInstallationTokenSource tokens = new FileInstallationTokenSource(Options.InstallationTokenPath);
        if (OperatingSystem.IsWindows())
        {
            tokens = new CompositeInstallationTokenSource(new RegistryInstallationTokenSource(), tokens);
        }
        Pairing = new PairingService(identities, tokens, Api, unlocks.Keys);
        Status = new AgentStatus(new FileAgentStateStore(Options.AgentStatePath, Harden), identities.Load() is not null)
        {
            ComputerName = Environment.MachineName,
            ReportsAccounts = OperatingSystem.IsWindows(),
        };
        Verdicts = new VerdictState(TimeSpan.FromMinutes(Options.OfflineGraceMinutes), TimeSpan.FromSeconds(Options.ReconnectWindowSeconds));
        Verdict = new WakeAwareVerdict(Verdicts, new SleepDetector(), unlocks.Unlock, ChildAtConsole);
        Settings = new EnforcementSettingsProvider(Options.StateDirectory, Options.EnforcementMode);
    }

    public AgentOptions Options { get; }
    public RemoteApiClient Api { get; }
    public PairingService Pairing { get; }
    public AgentStatus Status { get; }
    public VerdictState Verdicts { get; }
    public WakeAwareVerdict Verdict { get; }
    public UnlockManager Unlocks { get; }
    public EnforcementSettingsProvider Settings { get; }
    public TraySessions Trays { get; } = new();
    /// <summary>Shared by the enforcement loop and the pipe's logins: lock it to use it.</summary>
    public EnforcementPolicy Policy { get; } = new(DateTimeOffset.UtcNow);
    public ConnectionCodeThrottle ConnectThrottle { get; } = new();

    public TimeSpan Awake() =>
        OperatingSystem.IsWindows() ? SystemProbe.AwakeTime() : TimeSpan.FromMilliseconds(Environment.TickCount64);

    public int? ConsoleSessionId() => OperatingSystem.IsWindows() ? SystemProbe.ActiveConsoleSessionId() : LocalSession;

    public string? ConsoleSid() => OperatingSystem.IsWindows() ? SystemProbe.ConsoleUserSid() : null;

    public Guid? ChildAtConsole() => Status.ChildAtConsole(ConsoleSid());

    public string Timezone() => OperatingSystem.IsWindows() ? SystemProbe.IanaTimeZone() : TimeZoneInfo.Local.Id;

    public MachineInfo Machine() =>
        new(Environment.MachineName, RuntimeInformation.OSDescription, AppVersion.Current, Timezone(), InstallChannelProbe.Detect());

    /// <summary>A tray asked for a fresh heartbeat, or the computer was just paired.</summary>
    public void HeartbeatNow()
    {
        try { _heartbeatNow.Release(); }
        catch (SemaphoreFullException) { } // one is already pending
    }

    public Task<bool> HeartbeatWantedAsync(TimeSpan within, CancellationToken ct) => _heartbeatNow.WaitAsync(within, ct);

    /// <summary>The state the trays were last sent.</summary>
    public StateMessage? State { get; private set; }

    public event Action<StateMessage>? StateChanged;

    /// <summary>Enforcement routes a lock to the tray in this session.</summary>
    public event Action<int>? LockRequested;

    private volatile bool _refresh;

    /// <summary>A heartbeat was tried: the next state goes out even unchanged, so a tray waiting on
    /// its retry sees a fresh <see cref="StateMessage.AsOf"/>.</summary>
    public void Refresh() => _refresh = true;

    /// <summary>Hands the trays a state that differs from the last one in more than its age and
    /// the counters the tray runs down on its own, or any state after a heartbeat.</summary>
    public void Publish(StateMessage state)
    {
        if (!_refresh && State is { } last && Shape(last) == Shape(state)) return;
        _refresh = false;
        State = state;
        StateChanged?.Invoke(state);
    }

    public void RequestLock(int sessionId) => LockRequested?.Invoke(sessionId);

    private static StateMessage Shape(StateMessage s) => s with
    {
        AsOf = default,
        RemainingSeconds = s.RemainingSeconds is null ? null : 0,
        ParentSessionSeconds = s.ParentSessionSeconds is null ? null : 0,
        UnlockLockedForSeconds = Math.Sign(s.UnlockLockedForSeconds),
    };
}
