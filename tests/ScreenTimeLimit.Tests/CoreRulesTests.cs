/*
 * Exercises the agent's core rules in isolation: one-time parent unlock codes and their lockout,
 * the verdict that fails closed after losing contact, wake-from-sleep handling, pairing state,
 * tray and event-queue bookkeeping, UI screen routing and the string catalog. Each test builds its
 * own objects. xUnit makes a new class instance per test, so the file-backed stores write to that
 * instance's own temp directory, which Dispose deletes. Objects created within the same test share
 * those files, and the restart test depends on this.
 */
using System.Text.RegularExpressions;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Tests;

public sealed class CoreRulesTests : IDisposable
{
    /// <summary>
    /// Fixed instant that all the tests measure from, so code windows, grace periods and remaining
    /// seconds come out the same on every run.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 10, 12, 0, 30, TimeSpan.Zero);
    private readonly string _dir = Directory.CreateTempSubdirectory("stl-core-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// A second call in the same test reads the same key and state files, which stands in for a
    /// service restart. The key is registered for the returned child only, and the removal
    /// collection is empty.
    /// </summary>
    private (ParentUnlock Unlock, byte[] Key, Guid Child) NewUnlock()
    {
        var child = Guid.NewGuid();
        var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        var keys = new FileUnlockKeyStore(Path.Combine(_dir, "unlock-keys.json"));
        keys.Apply(new Dictionary<Guid, byte[]> { [child] = key }, []);
        var unlock = new ParentUnlock(keys, new FileUnlockStateStore(Path.Combine(_dir, "unlock-state.json")), new TrustedClock());
        return (unlock, key, child);
    }

    [Fact]
    public void ParentUnlockCode_IsAcceptedOnceThenRefusedAsSpent()
    {
        var (unlock, key, child) = NewUnlock();
        // Computes the code for the window containing T0, granting 30 minutes to this child.
        var code = ParentUnlockCode.Compute(key, ParentUnlockCode.Window(T0), 30, child);

        // The first try sends the formatted code and the second sends the raw one. The second is
        // still Invalid, so a spent code stays refused whatever form it arrives in. The TimeSpan
        // arguments climb from 10 to 12 seconds.
        var first = unlock.TryUnlock(ParentUnlockCode.Format(code), T0, TimeSpan.FromSeconds(10), child);
        var again = unlock.TryUnlock(code, T0, TimeSpan.FromSeconds(11), child);

        Assert.Equal((UnlockStatus.Unlocked, 30), (first.Status, first.Minutes));
        Assert.Equal(UnlockStatus.Invalid, again.Status);
        // After the unlock, a Lock verdict for a reached limit is lifted to Allowed and tagged
        // with the unlock session reason.
        var lifted = unlock.Apply(new Verdict(VerdictType.Lock, "LIMIT_REACHED", 0, null, T0, 1), T0, TimeSpan.FromSeconds(12), child);
        Assert.Equal((VerdictType.Allowed, ParentUnlock.SessionReason), (lifted.Type, lifted.Reason));
    }

    [Fact]
    public void WrongParentCodes_CountDownToTheLockout_AndTheLockoutSurvivesARestart()
    {
        var (unlock, _, child) = NewUnlock();
        // Four wrong codes count attempts left down as 4, 3, 2, 1.
        var left = Enumerable.Range(1, 4).Select(i => unlock.TryUnlock("0000-000" + i, T0, TimeSpan.FromSeconds(i), child).AttemptsLeft);
        Assert.Equal([4, 3, 2, 1], left);

        // The fifth wrong code trips the lockout, with a 300-second retry.
        var locked = unlock.TryUnlock("00000009", T0, TimeSpan.FromSeconds(5), child);
        Assert.Equal((UnlockStatus.Throttled, 300L), (locked.Status, locked.RetryAfterSeconds));

        // A fresh ParentUnlock over the same state file still answers Throttled, so the lockout
        // was persisted rather than held in memory.
        var (restarted, _, _) = NewUnlock();
        Assert.Equal(UnlockStatus.Throttled, restarted.TryUnlock("00000001", T0, TimeSpan.FromSeconds(6), child).Status);
    }

    [Fact]
    public void Verdict_DrainsInsideTheGrace_FailsClosedAfterIt()
    {
        var state = new VerdictState(TimeSpan.FromMinutes(30));
        var verdict = new WakeAwareVerdict(state, new SleepDetector());
        // Before any heartbeat has succeeded, the verdict reads Allowed.
        Assert.Equal(VerdictType.Allowed, verdict.Current(T0, TimeSpan.Zero).Type);

        state.OnHeartbeatSuccess(new Verdict(VerdictType.Allowed, null, 3600, null, T0, 7), T0);
        // Ten minutes after a 3600-second budget: 3600 - 600 = 3000 seconds remain, and that is
        // still inside the 30-minute grace.
        var inGrace = verdict.Current(T0.AddMinutes(10), TimeSpan.FromMinutes(10));
        // At 31 minutes the grace is over and the verdict fails closed as a Lock with reason
        // NO_CONNECTION.
        var afterGrace = verdict.Current(T0.AddMinutes(31), TimeSpan.FromMinutes(31));

        Assert.Equal((VerdictType.Allowed, 3000L), (inGrace.Type, inGrace.RemainingSeconds));
        Assert.Equal((VerdictType.Lock, "NO_CONNECTION"), (afterGrace.Type, afterGrace.Reason));
    }

    [Fact]
    public void AfterAWake_AVerdictPastItsChange_IsReconnectingOnlyInsideTheWindow()
    {
        // Thirty-minute grace plus a 60-second reconnect window after a wake.
        var state = new VerdictState(TimeSpan.FromMinutes(30), TimeSpan.FromSeconds(60));
        var verdict = new WakeAwareVerdict(state, new SleepDetector());
        verdict.Current(T0, TimeSpan.Zero);
        state.OnHeartbeatSuccess(new Verdict(VerdictType.Allowed, null, 600, T0.AddMinutes(10), T0, 7), T0);

        // Two hours asleep: the wall clock moved, the awake time barely did.
        var woke = T0.AddHours(2);
        // The wall clock moved two hours while awake time moved only 5 seconds, so the reported
        // sleep gap exceeds an hour.
        Assert.True(verdict.CheckForWake(woke, TimeSpan.FromSeconds(5)) > TimeSpan.FromHours(1));

        // Thirty seconds after waking is inside the 60-second window. The old verdict, whose
        // change time passed long ago, still yields Allowed, with a null reason.
        Assert.True(state.IsReconnecting(woke.AddSeconds(30)));
        Assert.Equal((VerdictType.Allowed, null), (verdict.Effective(woke.AddSeconds(30), TimeSpan.FromSeconds(35)).Type, state.Current(woke.AddSeconds(30)).Reason));
        // At 61 seconds the window has closed, so the stale verdict now locks.
        Assert.Equal(VerdictType.Lock, verdict.Effective(woke.AddSeconds(61), TimeSpan.FromSeconds(66)).Type);

        // A heartbeat arriving after the window replaces the verdict, and its Warn applies at
        // once.
        state.OnHeartbeatSuccess(new Verdict(VerdictType.Warn, null, 300, T0.AddHours(3), woke, 8), woke.AddSeconds(62));
        Assert.Equal(VerdictType.Warn, verdict.Effective(woke.AddSeconds(63), TimeSpan.FromSeconds(68)).Type);
    }

    [Fact]
    public void AFreshPairing_ForgetsTheConsolesOfThePreviousRegistration()
    {
        var store = new FileAgentStateStore(Path.Combine(_dir, "agent-state.json"));
        var status = new AgentStatus(store, paired: true);
        // Records a console subject before re-pairing, so the test can check that OnPaired drops
        // it.
        status.OnConsoleSubject("S-1-5-21-1-1001", "CHILD", Guid.NewGuid(), T0);

        status.OnPaired("Mia", T0.AddMinutes(1));
        status.OnConsoleSubject("S-1-5-21-1-1002", "CHILD", Guid.NewGuid(), T0.AddMinutes(2));

        Assert.False(status.LimitsApply("S-1-5-21-1-1001"));
        Assert.Null(status.ChildAtConsole("S-1-5-21-1-1001"));
        // Only the subject recorded after the new pairing remains in the saved state.
        Assert.Equal(["S-1-5-21-1-1002"], store.Load()!.AccountSubjects!.Keys);
    }

    [Fact]
    public async Task ALockLoopsLogins_CountAfterATrayReconnects_AndItsEventsOutliveTheCapWhileAFlushSends()
    {
        var trays = new TraySessions();
        Assert.True(trays.Record(1, true, locked: false, T0));
        trays.Forget(1);
        // After Forget, the same session records again as new, so a reconnecting tray counts its
        // next login.
        Assert.True(trays.Record(1, true, locked: false, T0.AddMinutes(1)));

        // The queue is filled to its cap of 3. Two events are then enqueued while the flush is
        // sending. Afterwards only those two remain: the sent ones are removed and the late ones
        // are kept.
        var queue = new EventQueue(Path.Combine(_dir, "events.ndjson"), cap: 3);
        for (var i = 0; i < 3; i++) queue.Enqueue(new AgentEvent("SENT", T0.AddSeconds(i)));
        await queue.FlushAsync((_, _) =>
        {
            queue.Enqueue(new AgentEvent("LOCK_LOOP", T0.AddMinutes(1)));
            queue.Enqueue(new AgentEvent("LOCK_LOOP", T0.AddMinutes(2)));
            return Task.CompletedTask;
        }, CancellationToken.None);

        Assert.Equal(["LOCK_LOOP", "LOCK_LOOP"], queue.Snapshot().Select(e => e.Kind));
    }

    /// <summary>
    /// Defaults to a paired, allowed state with an empty reason. Each test varies it with a `with`
    /// expression.
    /// </summary>
    private static StateMessage State(PairingStatus pairing = PairingStatus.Paired, string reason = "") =>
        new("ALLOWED", reason, 600, 60, 3600, new AllowedHours("WINDOW", "08:00", "20:00"), null, "Europe/Berlin",
            false, false, true, T0, Pairing: pairing);

    [Fact]
    public void UiRouter_PicksTheScreenForEachState()
    {
        // An unreachable service routes to Diagnostics even when the state itself is normal.
        Assert.Equal(UiScreen.Diagnostics, UiRouter.Route(State(), serviceReachable: false));
        Assert.Equal(UiScreen.Starting, UiRouter.Route(null, true));
        Assert.Equal(UiScreen.Pairing, UiRouter.Route(State(PairingStatus.Unpaired), true));
        // A revoked registration takes precedence over the plain pairing screen.
        Assert.Equal(UiScreen.NotLinked, UiRouter.Route(State(PairingStatus.Unpaired) with { RegistrationRevoked = true }, true));
        Assert.Equal(UiScreen.Diagnostics, UiRouter.Route(State(PairingStatus.Unpaired) with { LastErrorCode = "SERVER_UNREACHABLE" }, true));
        Assert.Equal(UiScreen.Connecting, UiRouter.Route(State(PairingStatus.Connecting), true));
        // A pending account choice shows ChooseAccount unless the choice was deferred, in which
        // case SetupComplete is shown.
        Assert.Equal(UiScreen.ChooseAccount, UiRouter.Route(State() with { AccountChoicePending = true, ConfirmationPending = true }, true));
        Assert.Equal(UiScreen.SetupComplete, UiRouter.Route(State() with { AccountChoicePending = true, ConfirmationPending = true }, true, accountChoiceDeferred: true));
        Assert.Equal(UiScreen.Diagnostics, UiRouter.Route(State(reason: "NO_CONNECTION"), true));
        Assert.Equal(UiScreen.Home, UiRouter.Route(State(), true));
    }

    [Fact]
    public void EveryCatalogKeyTheCodeReads_ResolvesInAmericanEnglish()
    {
        // Collects every literal key passed to a .Get call in source outside bin, obj and tests.
        // The path filters match forward slashes.
        var read = Directory.EnumerateFiles(AgentRun.FindRoot(), "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains("/bin/") && !f.Contains("/obj/") && !f.Contains("/tests/"))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\.Get\(\s*""([a-z][\w.]*\w)""").Select(m => m.Groups[1].Value));
        // These keys are assembled at runtime, so the regex cannot see them; they are listed by
        // hand.
        string[] built =
        [
            "overlay.OUTSIDE_HOURS", "overlay.LIMIT_REACHED", "overlay.MANUAL_BLOCK", "overlay.NO_CONNECTION", "overlay.generic",
            "warn.toast", "warn.hoursToast", "warn.parentToast", "tooltip.timeLeft", "tooltip.parentUnlock",
            "mail.diag.version", "mail.diag.os", "mail.diag.device", "mail.diag.pairing", "mail.diag.internet",
            "mail.diag.server", "mail.diag.service", "mail.diag.lastSync", "mail.diag.errors",
            "choose.failedGone", "choose.failedNetwork", "starting.text", "connecting.text",
        ];
        var us = Strings.For("en-US");

        // A lookup that returns the key itself counts as missing. The "x" and "y" arguments fill
        // any format placeholders.
        var missing = read.Concat(built).Distinct().Where(k => us.Get(k, "x", "y") == k).ToList();

        // Ensures the scan actually found keys, so an empty match cannot pass as nothing missing.
        Assert.True(read.Count() > 100);
        Assert.Empty(missing);
        // The two English locales differ on one key yet share another.
        Assert.NotEqual(us.Get("diag.text.relink"), Strings.For("en-GB").Get("diag.text.relink"));
        Assert.Equal(us.Get("home.timeSpent"), Strings.For("en-GB").Get("home.timeSpent"));
    }
}
