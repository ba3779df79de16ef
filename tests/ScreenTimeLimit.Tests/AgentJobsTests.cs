/*
 * Each test builds its own AgentRun, with a fresh temporary folder, port and pipe name, and drives
 * it through the tray's side of the pipe. The tests cover pairing, policy changes, blocking,
 * events, updates, parent unlock, diagnostics, account choice and revocation. A test changes the
 * stub's policy file or sends a pipe message, then waits for the message, log line or file the
 * agent is expected to produce. It waits with WaitFor, or with a 100 ms polling loop capped at 10
 * s. Where a wait must ignore earlier messages, the test reads Count before acting and passes it
 * as since.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tests;

/// <summary>The agent's jobs, run as the programs run: the stub, the agent, and a pipe client for the tray.</summary>
public sealed class AgentJobsTests
{
    /// <summary>
    /// English strings, so the view and tooltip assertions compare against the en-US texts.
    /// </summary>
    private static readonly Strings Us = Strings.For("en-US");

    private static string StatePath(AgentRun run) => Path.Combine(run.StateDir, "agent-state.json");

    /// <summary>
    /// Reads the device id the agent saved after pairing; the stub's revoke route takes this same
    /// id.
    /// </summary>
    private static string? DeviceId(AgentRun run) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(run.StateDir, "device.json"))).RootElement.GetProperty("deviceId").GetString();

    [Fact]
    public async Task PairsFromTheInstallationToken_HeartbeatsAndKeepsItsStateAndLog()
    {
        await using var run = new AgentRun();
        // The token file must exist before Start so the agent finds it at startup; the stub is
        // started with this token among its codes, so pairing succeeds.
        File.WriteAllText(Path.Combine(run.StateDir, "installation-token.txt"), AgentRun.Token);
        run.Start();

        // A non-null LastSyncAt marks the first heartbeat the stub answered, after which the
        // policy's values are in the state.
        var state = await run.WaitFor<StateMessage>(s => s.LastSyncAt is not null);

        // The stub reports DailyLimitMinutes × 60, so 7200 s means the sample policy's 120
        // minutes; the child name also comes from the sample policy.
        Assert.Equal((PairingStatus.Paired, "Andrei", 7200L), (state.Pairing, state.ChildName, state.DailyLimitSecondsToday));
        // The token is expected to be used up once pairing succeeds, so a later start cannot pair
        // from it again.
        Assert.False(File.Exists(Path.Combine(run.StateDir, "installation-token.txt")));
        Assert.Contains("\"childName\": \"Andrei\"", File.ReadAllText(StatePath(run)));
        Assert.Contains("paired from the installation token", File.ReadAllText(Path.Combine(run.StateDir, "agent.log")));
    }

    [Fact]
    public async Task OnAFreshState_AWrongCodeIsRefused_TheStubsCodePairs_AndConfirmationIsRecorded()
    {
        await using var run = new AgentRun().Start();
        var unpaired = await run.WaitFor<StateMessage>();
        // No token file and a fresh state folder, so the first state is unpaired and routes to the
        // pairing screen.
        Assert.Equal((PairingStatus.Unpaired, UiScreen.Pairing), (unpaired.Pairing, UiRouter.Route(unpaired, true)));

        // The stub answers any code missing from Stub:Codes with 400 and CODE_INVALID, which the
        // agent is expected to pass on unchanged.
        Assert.Equal(new ConnectResultMessage(false, "CODE_INVALID"), await run.Ask<ConnectResultMessage>(new ConnectMessage("ZZZ999")));
        Assert.Equal(new ConnectResultMessage(true), await run.Ask<ConnectResultMessage>(new ConnectMessage(AgentRun.Code)));
        // The route is checked only after a heartbeat has filled the state, not right after the
        // connect answer.
        var paired = await run.WaitFor<StateMessage>(s => s.LastSyncAt is not null);
        Assert.Equal(UiScreen.SetupComplete, UiRouter.Route(paired, true));

        // The route stays SetupComplete until the tray reports the confirmation as shown; the
        // Paired check keeps the wait from matching a state sent before pairing.
        await run.SendAsync(new ConfirmationShownMessage());
        var confirmed = await run.WaitFor<StateMessage>(s => !s.ConfirmationPending && s.Pairing == PairingStatus.Paired);
        Assert.Equal(UiScreen.Home, UiRouter.Route(confirmed, true));
    }

    [Fact]
    public async Task ACodePairing_ConsumesARefusedInstallationToken_AndStaysPairedAfterARestart()
    {
        await using var run = new AgentRun();
        // A token the stub does not know, which it refuses with CODE_INVALID; the agent is
        // expected to report that as PAIRING_REJECTED.
        File.WriteAllText(Path.Combine(run.StateDir, "installation-token.txt"), "bad-token");
        run.Start();
        await run.WaitFor<StateMessage>(s => s.LastErrorCode == "PAIRING_REJECTED");
        Assert.Equal(new ConnectResultMessage(true), await run.Ask<ConnectResultMessage>(new ConnectMessage(AgentRun.Code)));
        // Kept to prove that the restart reuses the pairing, because a new pairing at the stub
        // would write a new device id and secret.
        var device = File.ReadAllText(Path.Combine(run.StateDir, "device.json"));

        // Count and time are read before the restart, so the wait below skips every message from
        // the first run and needs a sync made after it.
        var since = run.Count;
        var restartedAt = DateTimeOffset.UtcNow;
        run.RestartAgent();
        var after = await run.WaitFor<StateMessage>(s => s.LastSyncAt > restartedAt, since);

        Assert.Equal(PairingStatus.Paired, after.Pairing);
        Assert.Equal(device, File.ReadAllText(Path.Combine(run.StateDir, "device.json")));
    }

    [Fact]
    public async Task ConnectCodes_AreThrottledAfterFiveAttempts()
    {
        await using var run = new AgentRun().Start();
        await run.WaitFor<StateMessage>();
        // Each Ask waits for its answer before the next code is sent, so exactly five refusals
        // come first.
        for (var i = 0; i < 5; i++) await run.Ask<ConnectResultMessage>(new ConnectMessage("WRONG" + i));

        // The sixth is the right code, which the stub would accept, so TOO_MANY_ATTEMPTS shows the
        // throttle refuses it before it is tried.
        var sixth = await run.Ask<ConnectResultMessage>(new ConnectMessage(AgentRun.Code));

        Assert.Equal("TOO_MANY_ATTEMPTS", sixth.Reason);
    }

    /// <summary>
    /// Returns a run paired from the token once its first heartbeat succeeded; the caller owns and
    /// disposes it. A one-second heartbeat lets policy edits show up well inside WaitFor's 20 s.
    /// </summary>
    private static async Task<AgentRun> PairedAsync(int heartbeatSeconds = 1, string? internetProbeUrl = null, string extraArgs = "")
    {
        var run = new AgentRun();
        File.WriteAllText(Path.Combine(run.StateDir, "installation-token.txt"), AgentRun.Token);
        run.Start(heartbeatSeconds: heartbeatSeconds, internetProbeUrl: internetProbeUrl, extraArgs: extraArgs);
        await run.WaitFor<StateMessage>(s => s.LastSyncAt is not null);
        return run;
    }

    [Fact]
    public async Task TheTraysState_FollowsThePolicy_AtTheNextHeartbeat()
    {
        await using var run = await PairedAsync();
        // WritePolicy starts from the sample each time, so the file holds only this change; the
        // stub rereads it at the next heartbeat.
        run.WritePolicy(p => p["dailyLimitMinutes"] = 45);
        // 45 minutes × 60 gives the 2700 s the stub returns as DailyLimitSecondsToday.
        var changed = await run.WaitFor<StateMessage>(s => s.DailyLimitSecondsToday == 2700);
        // The stub answers allowed in lower case; the state carries the agent's own verdict
        // spelling.
        Assert.Equal("ALLOWED", changed.Verdict);
        Assert.Equal(("Andrei", "45 min"), (HomeView.Build(Us, changed, changed.AsOf).ChildName, HomeView.Build(Us, changed, changed.AsOf).DailyLimitText));

        // With a limit of 0, the stub's remaining time is 0 − used, which is ≤ 0, so it answers
        // blocked with LIMIT_REACHED.
        run.WritePolicy(p => p["dailyLimitMinutes"] = 0);
        var blocked = await run.WaitFor<StateMessage>(s => s.Verdict == "LOCK");

        // Nothing sets enforce mode in this run, so the overlay is expected without enforcement.
        Assert.Equal(("LIMIT_REACHED", true, false), (blocked.Reason, blocked.ShowOverlay, blocked.Enforcing));
        // Parent unlock is offered because the stub sends the sample policy's unlock key with each
        // heartbeat.
        Assert.True(blocked.ParentUnlockAvailable);
        Assert.Equal(Us.Get("tooltip.unavailable"), TrayText.Tooltip(Us, blocked, blocked.AsOf));
    }

    [Fact]
    public async Task InEnforceMode_ABlockIsRoutedToTheConsolesTray()
    {
        await using var run = await PairedAsync();
        // Written while the agent runs; the test expects the agent to pick it up without a
        // restart.
        File.WriteAllText(Path.Combine(run.StateDir, "agent.local.json"), """{ "enforcementMode": "enforce", "lockMessageSeconds": 0 }""");
        // Read before the block, so neither wait below can match a message from earlier.
        var since = run.Count;
        run.WritePolicy(p => p["manualBlock"] = true);

        var state = await run.WaitFor<StateMessage>(s => s.Reason == "MANUAL_BLOCK", since);
        // The lock must also reach the tray as its own LockMessage, not only inside the state.
        await run.WaitFor<LockMessage>(since: since);

        Assert.True(state.Enforcing);
    }

    [Fact]
    public async Task ALockLoop_IsQueuedAsAnEvent_AndFlushedToThePortalWithTheHeartbeat()
    {
        await using var run = await PairedAsync();
        run.WritePolicy(p => p["manualBlock"] = true);
        // The block must be in effect first, so the sign-ins below land on a locked computer.
        await run.WaitFor<StateMessage>(s => s.Verdict == "LOCK");

        // Three sign-ins into a locked computer inside the loop window.
        for (var i = 0; i < 3; i++)
        {
            // Each pair reports the session as locked and then unlocked again.
            await run.SendAsync(new SessionMessage(true, Locked: true));
            await run.SendAsync(new SessionMessage(true, Locked: false));
        }

        // The stub logs each received event with its kind, so the kind showing in the stub's
        // output proves the event reached the portal.
        for (var waited = 0; !run.StubLogContains("LOCK_LOOP") && waited < 10_000; waited += 100) await Task.Delay(100);
        Assert.True(run.StubLogContains("LOCK_LOOP"));
        // The queued events are expected to leave no file behind once they were sent.
        Assert.False(File.Exists(Path.Combine(run.StateDir, "events.ndjson")));
    }

    [Fact]
    public async Task AnUpdateOffer_FromTheHeartbeat_IsFetchedAndVerified()
    {
        // The stub serves over http, so http updates must be allowed for the offer to be taken.
        await using var run = await PairedAsync(extraArgs: "--ScreenTimeLimit:AllowHttpUpdates=true");
        // The stub serves files from its policy file's folder and, while the policy names one,
        // puts its SHA-256 and size into each heartbeat's offer.
        File.WriteAllText(Path.Combine(run.Dir, "next.msi"), "the next build");
        run.WritePolicy(p => p["update"] = new System.Text.Json.Nodes.JsonObject { ["version"] = "99.0.0", ["file"] = "next.msi" });

        var log = Path.Combine(run.StateDir, "agent.log");
        // Polls the agent's log for up to 10 s for the update line.
        for (var waited = 0; !File.ReadAllText(log).Contains("self-update: 99.0.0") && waited < 10_000; waited += 100) await Task.Delay(100);

        // The package is expected under state/update, named after the offered version, with the
        // served bytes unchanged.
        Assert.Equal("the next build", File.ReadAllText(Path.Combine(run.StateDir, "update", "ScreenTimeLimit-99.0.0.msi")));
        Assert.Contains("self-update: 99.0.0 verified; no installer on this platform", File.ReadAllText(log));
    }

    [Fact]
    public async Task ParentUnlock_AStubCodeLiftsTheLock_UntilTheRegistrationIsRevoked()
    {
        await using var run = await PairedAsync();
        run.WritePolicy(p => p["manualBlock"] = true);
        // ParentUnlockAvailable shows that the agent holds the unlock key from the heartbeat,
        // which the code is checked against.
        await run.WaitFor<StateMessage>(s => s.Verdict == "LOCK" && s.ParentUnlockAvailable);

        // The stub computes the code from the policy's unlock key, the current time window, the
        // minutes and the child id.
        var unlocked = await run.Ask<UnlockResultMessage>(new UnlockRequestMessage(await run.UnlockCodeAsync(30)));
        Assert.Equal((UnlockStatus.Unlocked, 30), (unlocked.Status, unlocked.Minutes));
        // The stub still answers MANUAL_BLOCK, so the allowed verdict must come from the parent
        // session the agent now holds.
        var lifted = await run.WaitFor<StateMessage>(s => s.Reason == ParentUnlock.SessionReason);
        Assert.Equal(("ALLOWED", false), (lifted.Verdict, lifted.ShowOverlay));

        // The old registration's parent session goes with it.
        (await run.Http.DeleteAsync($"{run.StubUrl}/devices/{DeviceId(run)}")).EnsureSuccessStatusCode();
        // After the DELETE the stub no longer knows the device, so it answers the next heartbeat
        // with 401.
        await run.WaitFor<StateMessage>(s => s.RegistrationRevoked && s.ParentSessionSeconds is null);
    }

    [Fact]
    public async Task RetryAsksForAHeartbeatNow_AndTheDiagnosticsReportCarriesTheDeviceAndLog()
    {
        // With heartbeats 120 s apart, a newer LastSyncAt within WaitFor's 20 s can only come from
        // the retry.
        await using var run = await PairedAsync(heartbeatSeconds: 120);
        var before = (await run.WaitFor<StateMessage>(s => s.LastSyncAt is not null)).LastSyncAt;

        await run.SendAsync(new RetryMessage());
        // The retry has no answer of its own; its effect shows as a newer sync time.
        await run.WaitFor<StateMessage>(s => s.LastSyncAt > before);
        var report = await run.Ask<DiagnosticsReportMessage>(new DiagnosticsRequestMessage());

        var device = DeviceId(run);
        Assert.Equal((AppVersion.Current, device), (report.AgentVersion, report.DeviceId));
        Assert.Contains(report.LogLines, l => l.Contains("paired from the installation token"));
        // The composed mail is URL-escaped, so it is unescaped before the lines are searched.
        var mail = Uri.UnescapeDataString(SupportReport.Compose("support@parental-portal.example", Us,
            DiagnosticsView.Info(Us, run.State, report, true), include: true));
        Assert.Contains($"Agent version: {AppVersion.Current}", mail);
        Assert.Contains($"Device ID: {device}", mail);
    }

    [Fact]
    public async Task ChooseAccount_TakesTheChildsAccount_AndRelaysThePortalsRefusal()
    {
        await using var run = await PairedAsync();

        Assert.False((await run.Ask<AccountsMessage>(new AccountsRequestMessage())).Ok); // no Windows accounts here
        // The stub answers a SID missing from the policy's accounts with ACCOUNT_NOT_FOUND; the
        // next SID is expected to be one the sample policy maps.
        var unknown = await run.Ask<ChooseAccountResultMessage>(new ChooseAccountMessage("S-1-5-21-1-1-1-9999"));
        var chosen = await run.Ask<ChooseAccountResultMessage>(new ChooseAccountMessage("S-1-5-21-77-77-77-1004"));
        // The stub refuses any second choice for a device that already has an account, before it
        // looks the SID up.
        var again = await run.Ask<ChooseAccountResultMessage>(new ChooseAccountMessage("S-1-5-21-77-77-77-1004"));

        Assert.Equal("ACCOUNT_NOT_FOUND", unknown.Reason);
        Assert.Equal(new ChooseAccountResultMessage(true, null, "Andrei"), chosen);
        Assert.Equal("CHILD_ACCOUNT_ALREADY_SET", again.Reason);
        // The stub returns the device's account name with each heartbeat, so the state takes it up
        // at the next beat.
        await run.WaitFor<StateMessage>(s => s.ChildAccountName == "Andrei");
    }

    [Fact]
    public async Task WithTheStubStopped_TheServerIsUnreachable_AndWithTheAgentStoppedTheServiceIsNotRunning()
    {
        // Something on loopback stands for the internet, so the failure is the server's alone.
        using var internet = new TcpListener(IPAddress.Loopback, 0);
        internet.Start();
        // Answers every connection with 204 and closes it; disposing the listener at the end of
        // the test makes the pending accept throw, which ends this discarded task.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await internet.AcceptTcpClientAsync();
                await client.GetStream().WriteAsync("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n"u8.ToArray());
            }
        });
        // The internet probe points at this listener, so that check passes while the server check
        // depends on the stub alone.
        await using var run = await PairedAsync(internetProbeUrl: $"http://127.0.0.1:{((IPEndPoint)internet.LocalEndpoint).Port}/");

        // Kills the stub's process, so the heartbeats can no longer connect.
        run.StopStub();
        var down = await run.WaitFor<StateMessage>(s => s.LastErrorCode is not null);

        // The internet shows as up and only the server as down, which is what makes the error
        // SERVER_UNREACHABLE.
        Assert.Equal(("SERVER_UNREACHABLE", LinkStatus.Ok, LinkStatus.Down), (down.LastErrorCode, down.Internet, down.Server));
        Assert.Equal(Us.Get("diag.text.noServer"), DiagnosticsView.Build(Us, down, true).Text);
        Assert.True(DiagnosticsView.Build(Us, null, true).HasProblem); // reached, but no state yet
        run.StopAgent();
        // The pipe's Disconnected event clears AgentConnected; the poll waits up to 10 s for it.
        for (var waited = 0; run.AgentConnected && waited < 10_000; waited += 100) await Task.Delay(100);
        // With the agent gone, the first row is expected to read as not running.
        Assert.Equal(Us.Get("diag.value.notRunning"), DiagnosticsView.Build(Us, down, run.AgentConnected).Rows[0].Value);
    }

    [Fact]
    public async Task ARevocationAtTheStub_UnpairsTheComputer_AndTheTrayShowsNotLinked()
    {
        await using var run = await PairedAsync();
        var device = DeviceId(run);

        (await run.Http.DeleteAsync($"{run.StubUrl}/devices/{device}")).EnsureSuccessStatusCode();
        // The revocation is seen at the next heartbeat, which the stub answers with 401 for the
        // removed device.
        var revoked = await run.WaitFor<StateMessage>(s => s.RegistrationRevoked);

        Assert.Equal((PairingStatus.Unpaired, UiScreen.NotLinked), (revoked.Pairing, UiRouter.Route(revoked, true)));
        // Unpairing is expected to remove the saved device and the unlock keys that came with it.
        Assert.False(File.Exists(Path.Combine(run.StateDir, "device.json")));
        Assert.False(File.Exists(Path.Combine(run.StateDir, "unlock-keys.json")));
    }
}
