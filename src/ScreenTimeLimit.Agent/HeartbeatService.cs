using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// Pairs the computer (an installation token, or a code the tray sends), then asks the portal for
/// the verdict every <see cref="AgentOptions.HeartbeatSeconds"/>, at once when a tray asks or the
/// computer wakes. A 401 is the registration revoked: identity and keys are forgotten.
/// </summary>
public sealed class HeartbeatService(
    AgentContext ctx, AgentEventBridge events, AgentUpdateService updates, IHttpClientFactory http, ILogger<HeartbeatService> log)
    : BackgroundService
{
    // The tray re-reports its session every 10 s; a report older than this has gone quiet.
    private static readonly TimeSpan SessionStale = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (ctx.Pairing.DiscardIdentityForFreshInstall())
        {
            log.LogInformation("installation token found beside an identity: pairing afresh");
            ctx.Status.OnUnlinked(DateTimeOffset.UtcNow);
        }
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (await EnsurePairedAsync(stoppingToken) is { } device)
                {
                    await BeatAsync(device, stoppingToken);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or PairingRejectedException or TaskCanceledException
                                       && !stoppingToken.IsCancellationRequested)
            {
                await OnFailureAsync(ex, stoppingToken);
            }
            ctx.Refresh();
            // Unpaired (no token, a refused one, or just revoked): the tray's code wakes it sooner.
            var wait = ctx.Pairing.Current() is null ? ctx.Options.PairRetrySeconds
                : ctx.Verdicts.IsReconnecting(DateTimeOffset.UtcNow) ? ctx.Options.ReconnectRetrySeconds
                : ctx.Options.HeartbeatSeconds;
            await WaitAsync(TimeSpan.FromSeconds(wait), stoppingToken);
        }
    }

    private async Task<DeviceIdentity?> EnsurePairedAsync(CancellationToken ct)
    {
        if (ctx.Pairing.Current() is { } device) return device;
        try
        {
            device = (await ctx.Pairing.EnsurePairedAsync(ctx.Machine(), ct))!;
        }
        catch (PairingUnavailableException)
        {
            return null; // no token: stays unpaired until one appears or the tray sends a code
        }
        ctx.Status.OnPaired(device.ChildName!, DateTimeOffset.UtcNow);
        AgentErrorReporting.SetDeviceId(device.DeviceId);
        log.LogInformation("paired from the installation token as {DeviceId}", device.DeviceId);
        return device;
    }

    private async Task BeatAsync(DeviceIdentity device, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var awake = ctx.Awake();
        var console = ctx.ConsoleSessionId();
        var consoleSid = ctx.ConsoleSid();
        var request = new HeartbeatRequest(
            device.DeviceId,
            SessionActivity.Effective(console is { } id ? ctx.Trays.For(id) : SessionSignal.None, now, console is not null, SessionStale),
            OperatingSystem.IsWindows() ? SystemProbe.IdleSeconds() : 0,
            now,
            (long)awake.TotalSeconds,
            OperatingSystem.IsWindows() && SystemProbe.ConsoleUserIsAdmin(),
            AppVersion.Current,
            ctx.Verdicts.LastPolicyVersion,
            InstallChannelProbe.Detect(),
            consoleSid is null ? null : new ConsoleAccount(consoleSid),
            OperatingSystem.IsWindows() ? WindowsAccountsProbe.List() : null,
            ctx.Unlocks.Sync.Held(),
            ctx.Unlocks.Unlock.ClaimsToSend(awake));

        var response = await ctx.Api.HeartbeatAsync(device, request, ct);

        now = DateTimeOffset.UtcNow;
        awake = ctx.Awake();
        ctx.Unlocks.Clock.Anchor(response.ServerTime, now, awake);
        ctx.Verdicts.OnHeartbeatSuccess(ToVerdict(response), now);
        ctx.Status.OnHeartbeatSuccess(response, now);
        ctx.Unlocks.Sync.Apply(response.UnlockKeys ?? [], response.RevokedUnlockKeys ?? []);
        ctx.Unlocks.Unlock.Settle(response.SettledUnlocks ?? [], awake);
        if (response.ManualBlockAt is { } blockedAt && (response.SubjectChildId ?? ctx.ChildAtConsole()) is { } child)
        {
            ctx.Unlocks.Unlock.CancelIfBlockedAfter(blockedAt, child, now, awake);
        }
        if (consoleSid is not null && response.Subject is { } subject)
        {
            ctx.Status.OnConsoleSubject(consoleSid, subject, response.SubjectChildId, now);
        }
        updates.Offer(response.Update);
        try
        {
            await events.FlushAsync(ctx.Api, device, ct);
        }
        catch (HttpRequestException ex)
        {
            log.LogWarning("events not delivered, kept for the next heartbeat: {Message}", ex.Message);
        }
    }

    /// <summary>The portal's allowed / warning / blocked; anything else never locks.</summary>
    public static Verdict ToVerdict(HeartbeatResponse response) => new(
        response.Verdict.ToLowerInvariant() switch
        {
            "blocked" => VerdictType.Lock,
            "warning" => VerdictType.Warn,
            _ => VerdictType.Allowed,
        },
        response.Reason, response.RemainingSeconds, response.NextChangeAt, response.ServerTime, response.PolicyVersion);

    private async Task OnFailureAsync(Exception ex, CancellationToken ct)
    {
        var internet = await InternetProbe.CheckAsync(http.CreateClient(RemoteApiClient.ClientName), new Uri(ctx.Options.InternetProbeUrl), ct);
        var code = ConnectionClassifier.Classify(ex, internet);
        var now = DateTimeOffset.UtcNow;
        log.LogWarning("heartbeat failed: {Code} ({Message})", code, ex.Message);
        if (code != ErrorCodes.AuthRejected)
        {
            ctx.Status.OnFailure(code, internet, now);
            return;
        }
        log.LogWarning("the portal no longer knows this device: registration revoked");
        ctx.Status.OnRevoked(now);
        ctx.Pairing.ForgetIdentity();
        ctx.Unlocks.Keys.Clear();
        ctx.Unlocks.Unlock.Reset(ctx.Awake());
        ctx.Verdicts.Reset();
    }

    /// <summary>Waits out <paramref name="wait"/>, looking each second for a tray's request or a wake.</summary>
    private async Task WaitAsync(TimeSpan wait, CancellationToken ct)
    {
        // On the awake clock: a wall clock set back must not hold the next heartbeat off.
        var until = ctx.Awake() + wait;
        while (ctx.Awake() < until)
        {
            if (await ctx.HeartbeatWantedAsync(TimeSpan.FromSeconds(1), ct)) return;
            if (ctx.Verdict.CheckForWake(DateTimeOffset.UtcNow, ctx.Awake()) > TimeSpan.Zero)
            {
                log.LogInformation("woke from sleep: confirming the verdict now");
                return;
            }
        }
    }
}
