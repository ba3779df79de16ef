/*
 * Drives the tray window through a scripted walk-through of pairing, account choice, Home and
 * Diagnostics against a simulated backend, and records one PASS or FAIL line per expectation.
 * RunAsync builds a MainForm over a SimBackend, loads named scenarios into the simulator and pumps
 * the message loop until the form shows the expected screen. Local helpers share the form and the
 * result list: Check records outcomes, WaitFor polls the current screen id, and Find searches the
 * current screen's control tree. Steps run in order and reuse the same screen objects and
 * simulator log, so later checks depend on the earlier ones. The results go to selftest.txt and
 * the return value is 1 if any check failed, otherwise 0.
 */
using System.Windows.Forms.Layout;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// <summary>
/// Marks the class as Windows-only for the platform analyzer, since it drives WinForms controls.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class SelfTest
{
    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise; Find and Single throw when nothing
    /// matches, which ends the run before the results file is written.
    /// </summary>
    public static async Task<int> RunAsync(string outDir)
    {
        // CreateDirectory does nothing if the folder exists, so a rerun into the same folder works
        // and WriteAllLines then replaces the old report.
        Directory.CreateDirectory(outDir);
        var results = new List<string>();
        var failed = false;
        // Check records a failure without throwing so the remaining steps still run, and the |=
        // keeps failed true once any check has failed.
        void Check(bool ok, string what)
        {
            results.Add((ok ? "PASS" : "FAIL") + "  " + what);
            failed |= !ok;
        }

        // The simulator and the form's clock delegate get the same fixed instant, so any
        // time-based text is the same on every run.
        var sim = new SimBackend(LayoutVerifier.FixedNow);
        var opened = new List<string>();
        // The replaced UrlOpener records each URL and reports success instead of launching a
        // browser or mail client, so link checks can inspect opened; the using disposes the form
        // when RunAsync returns.
        using var form = new MainForm(sim, AgentLinks.Defaults, () => LayoutVerifier.FixedNow)
        {
            UrlOpener = url =>
            {
                opened.Add(url);
                return true;
            },
        };

        // The form must be shown so its controls exist and the message pumping in WaitFor has a
        // live window to drive.
        form.Show();

        // Pairing: the unlinked banner path, first install, invalid code and retry.
        sim.Load("unlinked");
        // WaitFor returns false on timeout rather than throwing, so a screen that never appears
        // becomes a FAIL line.
        Check(await WaitFor("not-linked"), "a revoked computer opens 'This computer is no longer connected to your family'");
        // Find searches only the current screen, so each press follows a WaitFor that confirmed
        // which screen is showing.
        Find<PrimaryButton>(b => b.Text == "Connect this computer").Press();
        Check(await WaitFor("pairing"), "'Connect this computer' opens manual pairing");
        // A link straight back, so the parent's revocation is not a dead end.
        Check(Descendants(form.Screen("pairing")).OfType<QuietLink>().Any(l => l.Visible && l.Text == "Back"),
            "after a revocation the pairing screen offers Back to Not Linked");

        sim.Load("first-install");
        Check(await WaitFor("pairing"), "a first install opens manual pairing, not 'Not Linked'");
        Check(!Descendants(form.Screen("pairing")).OfType<QuietLink>().Any(l => l.Visible && l.Text == "Back"),
            "a first install has no Back (nothing to go back to)");

        // The pairing screen object is kept and reused, which is why its CodeText can be checked
        // again after 'Try again' has navigated away and back.
        var pairing = (PairingScreen)form.Screen("pairing");
        pairing.CodeText = "ZZZ-999";
        await pairing.SubmitAsync();
        Check(await WaitFor("pairing-error"), "a wrong code shows 'Couldn't link this computer'");
        Find<PrimaryButton>(b => b.Text == "Try again").Press();
        Check(await WaitFor("pairing") && pairing.CodeText.Length == 0, "'Try again' returns to an empty code field");

        // A two-character code must be rejected before reaching the simulator, proven by the
        // absence of a connect:AB entry in its log.
        pairing.CodeText = "AB";
        await pairing.SubmitAsync();
        Check(form.CurrentScreenId == "pairing" && !sim.Log.Contains("connect:AB"),
            "a too-short code is rejected inline without calling the service");

        pairing.CodeText = "K7P-4MX";
        await pairing.SubmitAsync();
        // A valid code goes straight to choosing the Windows account.
        Check(await WaitFor("choose-account"), "the accepted code goes straight to 'Choose Windows account'");

        var choose = (ChooseAccountScreen)form.Screen("choose-account");
        // LoadAsync is awaited directly so the rows exist before they are inspected, instead of
        // waiting for a screen change.
        await choose.LoadAsync(manual: false);
        Check(choose.Rows.Select(r => r.AccountName).SequenceEqual(new[] { "Andrei", "Family", "Sam Carter" }),
            "accounts are listed by name");
        Check(choose.SelectedSid == null && !Find<PrimaryButton>(b => b.Text == "Connect account").Enabled,
            "nothing is preselected and 'Connect account' waits for a choice");
        Check(choose.Rows.Single(r => r.AccountName == "Andrei").CurrentText == "Currently signed in",
            "the window's own account reads 'Currently signed in'");

        choose.Rows.Single(r => r.AccountName == "Sam Carter").Press();
        // Refresh repaints synchronously after the row press, before the warning's visibility is
        // read.
        form.Refresh();
        Check(Descendants(choose).OfType<WarningNote>().Any(n => n.Visible), "an Administrator account shows the warning");

        // Clearing first means LastOrDefault can only be a URL opened by the link pressed next.
        opened.Clear();
        Find<QuietLink>(l => l.Text.StartsWith("How to create a Windows account")).Press();
        // The null-conditional yields null when nothing was opened, and comparing with true turns
        // that into a failure.
        Check(opened.LastOrDefault()?.Contains("/create-a-local-user-or-administrator-account-in-windows-") == true,
            "'How to create a Windows account' opens Microsoft Support");

        // An account taken in the meantime is refused.
        choose.Rows.Single(r => r.AccountName == "Family").Press();
        // Family is the account the scenario treats as taken, so the connect attempt must end with
        // the refusal text on the same screen.
        await choose.ConnectAsync();
        Check(Descendants(choose).OfType<TextBlock>().Any(t => t.Visible && t.Text.StartsWith("This Windows account is no longer available")),
            "an account taken meanwhile is refused with 'no longer available'");

        // The real flow: Andrei → Setup complete → Go to Home → relaunch → Home.
        await choose.LoadAsync(manual: true);
        choose.Rows.Single(r => r.AccountName == "Andrei").Press();
        await choose.ConnectAsync();
        Check(await WaitFor("setup-complete"), "'Connect account' leads to 'Setup complete!'");
        Check(Descendants(form.Screen("setup-complete")).OfType<TextBlock>().Any(t =>
            t.Text == "Andrei's Windows account is now connected to Screen Time Limit."),
            "Setup complete names the connected account");

        Find<PrimaryButton>(b => b.Text == "Go to Home").Press();
        Check(await WaitFor("home"), "'Go to Home' opens Home");
        Check(sim.Log.Contains("confirmationShown"), "the service is told the confirmation was shown");
        // CurrentScreenId is read without WaitFor: the form is already on Home, so this passes
        // only if loading the scenario does not switch it away.
        sim.Load("home-a");
        Check(form.CurrentScreenId == "home", "a paired, confirmed computer opens Home directly (no repeat confirmation)");

        // Six accounts scroll; the last one is reachable.
        sim.Load("choose-account-many");
        await choose.LoadAsync(manual: false);
        var last = choose.Rows.Last();
        // The row's parent is cast to ScrollableControl to reach its scrollbar state; the cast
        // throws if the row sits in any other container.
        var list = (ScrollableControl)last.Parent!;
        Check(choose.Rows.Count == 6 && list.VerticalScroll.Visible, "six accounts make the list scroll");
        list.ScrollControlIntoView(last);
        form.Refresh();
        // Bounds is in the parent's client coordinates, so containment in ClientRectangle means
        // the whole row is visible, not just part of it.
        Check(list.ClientRectangle.Contains(last.Bounds), "the last account scrolls fully into view and stays there");
        last.Press();
        Check(choose.SelectedSid == last.Sid
            && Find<PrimaryButton>(b => b.Text == "Connect account").Enabled,
            "a scrolled-to account can be picked");
        await choose.ConnectAsync();
        // The null-conditional makes a missing simulator state compare as unequal, so no
        // connection counts as a failure.
        Check(sim.State?.ChildAccountName == last.AccountName, "a picked account beyond the first three connects");

        // An empty list and the Refresh affordance.
        sim.Load("choose-account-empty");
        await choose.LoadAsync(manual: false);
        Check(Descendants(choose).OfType<TextBlock>().Any(t => t.Visible && t.Text == "No Windows accounts found")
            && !Find<PrimaryButton>(b => b.Text == "Connect account").Enabled,
            "an empty list says 'No Windows accounts found' and keeps 'Connect account' off");

        sim.Load("choose-account-failed");
        await choose.LoadAsync(manual: false);
        Check(Descendants(choose).OfType<TextBlock>().Any(t => t.Visible && t.Text == "Couldn't refresh accounts. Try again.")
            && Descendants(choose).OfType<SecondaryButton>().Any(b => b.Visible && b.Text == "Refresh"),
            "a list that can't be read offers Refresh with 'Couldn't refresh accounts. Try again.'");

        // 'Set up Windows account later' on a paired, confirmed computer.
        sim.Load("choose-account");
        Check(await WaitFor("choose-account"), "an unfinished account choice opens 'Choose Windows account'");
        await choose.LoadAsync(manual: false);
        Find<QuietLink>(c => c.Text == "Set up Windows account later").Press();
        Check(choose.DialogOpen, "'Set up Windows account later' asks 'Finish setup later?'");
        // Single throws if the dialog is missing or duplicated, which the DialogOpen check above
        // cannot detect.
        var ask = Descendants(choose).OfType<FinishLaterDialog>().Single();

        ask.Keep.Press();
        Check(!choose.DialogOpen && form.CurrentScreenId == "choose-account",
            "'Keep setting up' stays on the choice");

        form.Close();
        // The close request is expected to be intercepted: the dialog reopens and the window stays
        // visible.
        Check(choose.DialogOpen && form.Visible, "closing the window during setup asks first instead of hiding");
        ask.Finish.Press();
        Check(await WaitFor("setup-complete"), "'Finish later' shows 'Setup complete!'");

        Check(Descendants(form.Screen("setup-complete")).OfType<RowList>().Single().Rows.Any(r =>
            r.Value == "Not connected yet" && r.Tone == StatusTone.Warning)
            && Descendants(form.Screen("setup-complete")).OfType<StepNote>().Any(n => n.Visible),
            "a deferred choice reads 'Not connected yet' with 'One step remaining'");

        Find<PrimaryButton>(b => b.Text == "Go to Home").Press();
        Check(await WaitFor("home"), "after 'Finish later', 'Go to Home' opens Home");

        // A reopen while choosing returns to 'Choose Windows account'.
        form.Hide();
        // Hiding and showing again simulates reopening from the tray while the account choice is
        // still unfinished.
        form.Show();
        Check(await WaitFor("choose-account"), "reopening the window returns to 'Choose Windows account'");

        // Play the children through their scenarios.
        foreach (var (name, hasLimit, hours) in new[]
        {
            ("home-a", true, "08:00 – 21:00"), ("home-b", true, "All day"),
            ("home-c", false, "08:00 – 21:00"), ("home-d", false, "All day"),
        })
        {
            // Each tuple gives the scenario, whether a limit is expected and the allowed-hours
            // text; for example home-c expects no limit, hours 08:00 – 21:00 and a null LeftText,
            // while every scenario expects 1 h 38 min used.
            sim.Load(name);
            // The WaitFor result is not checked here; a missed switch shows up as a mismatch in
            // the View check below.
            await WaitFor("home");
            form.Refresh();
            var v = ((HomeScreen)form.Screen("home")).View;
            Check(v.HasLimit == hasLimit && v.AllowedHoursText == hours
                && (v.LeftText != null) == hasLimit && v.UsedText == "1 h 38 min",
                $"{name}: limit={(hasLimit ? "3 h + progress + left" : "No limit, no bar, no left")}, hours '{hours}'");
        }

        // Home links.
        sim.Load("home-a");
        await WaitFor("home");
        Find<QuietLink>(c => c.Text == "Manage in the parent app").Press();
        // The check needs the exact URL among everything opened so far, since the list is not
        // cleared before this press.
        Check(opened.Contains("https://app.parental-portal.example"), "'Manage in the parent app' opens the parent app");

        sim.Load("home-a");
        await WaitFor("home");
        Find<QuietLink>(c => c.Text == "Diagnostics").Press();
        Check(await WaitFor("diagnostics"), "'Diagnostics' opens from a healthy Home");

        // Healthy Diagnostics is navigated to, so its Back has somewhere to go.
        Find<QuietLink>(c => c.Text == "Back").Press();
        Check(await WaitFor("home"), "'Back' returns to Home from a healthy Diagnostics");

        // An attention-raised Diagnostics is not navigated to: Back leaves it for Home,
        // while the still-active problem reopens it on Home.
        sim.Load("diag-server");
        // No link is pressed: the diag-server scenario is expected to raise Diagnostics on its
        // own.
        await WaitFor("diagnostics");
        Find<QuietLink>(c => c.Text == "Back").Press();
        Check(await WaitFor("home"), "'Back' leaves an attention-raised Diagnostics for Home");
        Find<QuietLink>(c => c.Text == "Diagnostics").Press();
        Check(await WaitFor("diagnostics"), "'Diagnostics' on Home reopens the screen after Back while the problem persists");
        Find<QuietLink>(c => c.Text == "Back").Press();
        await WaitFor("home");

        sim.Load("home-offline");
        Check(await WaitFor("home"), "a server outage inside the grace keeps Home");
        Check(((HomeScreen)form.Screen("home")).View.DeviceStatusText == "Not connected",
            "device status reads 'Not connected'");

        Find<QuietLink>(c => c.Text == "Diagnostics").Press();
        Check(await WaitFor("diagnostics"), "'Diagnostics' opens the diagnostics screen");
        Find<QuietLink>(c => c.Text == "Back").Press();
        Check(await WaitFor("home"), "'Back' returns to Home while the problem persists");

        // Diagnostics: retry and the pre-filled mail.
        sim.Load("diag-server");
        Check(await WaitFor("diagnostics"), "fail-closed after the grace raises Diagnostics by itself");
        var diag = (DiagnosticsScreen)form.Screen("diagnostics");
        Check(diag.IncludeDiagnostics, "'Include diagnostic information' is on by default");

        // The press must both log a retry with the simulator and immediately swap the button to a
        // disabled Checking… state.
        Find<PrimaryButton>(b => b.Text == "Try again").Press();
        Check(sim.Log.Contains("retry")
            && Descendants(diag).OfType<PrimaryButton>().Any(b => b.Text == "Checking…" && !b.Enabled),
            "'Try again' asks the service for a real re-check and shows progress");
        var responsive = false;
        // Polls up to 40 times at 100 ms, about four seconds, pumping messages and repainting
        // until an enabled 'Try again' is back.
        for (var spin = 0; spin < 40 && !responsive; spin++)
        {
            await Task.Delay(100);
            Application.DoEvents();
            form.Refresh();
            responsive = Descendants(diag).OfType<PrimaryButton>().Any(b => b.Text == "Try again" && b.Enabled);
        }
        Check(responsive, "'Try again' re-enables after the service answers");

        opened.Clear();
        Find<QuietLink>(c => c.Text == "Contact support").Press();
        // The delay lets any asynchronous work behind the press finish before the opened list is
        // read.
        await Task.Delay(300);
        var mail = opened.LastOrDefault() ?? string.Empty;
        // The mail link is percent-encoded, so the body is unescaped before searching for the
        // version and error code.
        Check(mail.StartsWith("mailto:support@parental-portal.example?subject=", StringComparison.Ordinal)
            && Uri.UnescapeDataString(mail).Contains("Agent version: 0.0.1")
            && Uri.UnescapeDataString(mail).Contains("SERVER_UNREACHABLE"),
            "'Contact support' opens a pre-filled mail with diagnostic information");

        // Turning the option off must strip both the agent version and the error code from the
        // next mail.
        diag.IncludeDiagnostics = false;
        opened.Clear();
        Find<QuietLink>(c => c.Text == "Contact support").Press();
        await Task.Delay(300);
        var plainMail = Uri.UnescapeDataString(opened.LastOrDefault() ?? string.Empty);
        Check(plainMail.StartsWith("mailto:", StringComparison.Ordinal)
            && !plainMail.Contains("Agent version") && !plainMail.Contains("SERVER_UNREACHABLE"),
            "with the checkbox off the mail carries no diagnostic information");

        sim.Load("diag-service");
        Check(await WaitFor("diagnostics"), "an unreachable service shows Diagnostics");

        // home-a is healthy again, so Diagnostics has to give way to Home without any press.
        sim.Load("home-a");
        Check(await WaitFor("home"), "Diagnostics leaves by itself once everything is healthy again");

        // Russian locale: copy stays English.
        sim.Load("home-ru");
        await WaitFor("home");
        // The ru scenario still has to render the English label.
        Check(Descendants(form.Screen("home")).OfType<TextBlock>().Any(t => t.Text == "Time spent today"),
            "the ru locale renders English copy");

        // Reached only if no helper threw, so the file holds every check in run order.
        File.WriteAllLines(Path.Combine(outDir, "selftest.txt"), results);
        return failed ? 1 : 0;

        // ---- helpers ----
        async Task<bool> WaitFor(string id, int ms = 3000)
        {
            // Polls every 50 ms for up to ms (3000 by default, 60 polls), pumping messages before
            // each look so queued UI work runs; only the delays count toward the limit, so the
            // real wait can be longer.
            var waited = 0;
            while (waited < ms)
            {
                Application.DoEvents();
                if (form.CurrentScreenId == id)
                {
                    return true;
                }
                await Task.Delay(50);
                waited += 50;
            }
            return false;
        }

        // First throws when no control of type T on the current screen matches, stopping the run
        // at that step.
        T Find<T>(Func<T, bool> match) where T : Control =>
            Descendants(form.Screen(form.CurrentScreenId)).OfType<T>().First(match);
    }

    /// <summary>
    /// Walks the tree lazily, depth first, yielding each control before its children; hidden
    /// controls are included, which is why many checks also test Visible.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
    {
        foreach (Control child in root.Controls)
        {
            yield return child;
            foreach (var c in Descendants(child))
            {
                yield return c;
            }
        }
    }
}
