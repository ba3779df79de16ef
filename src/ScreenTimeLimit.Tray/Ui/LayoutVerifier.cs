/*
 * Puts the main window through a fixed run of simulated states, saves a PNG of each state and
 * walks its control tree for layout faults. RunAllAsync loads each simulator scenario, or only the
 * named one, and on a full run also scripts the pairing, diagnostics and account-chooser flows.
 * Each capture goes through Check, which refreshes, pumps messages in Settle, renders, then calls
 * Inspect. Inspect walks the controls and hands each to CheckContent. Findings collect in one
 * shared text buffer and one geometry list, written to geometry.json and issues.txt at the end.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Windows.Forms;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// <summary>
/// Automated layout pass: every scenario is shown in the main window, rendered, and inspected for
/// clipped text, undersized touch targets, overlapping or overflowing controls, and content that
/// ends inside the bottom margin. Results go to a geometry manifest and per-scenario PNGs.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class LayoutVerifier
{
    /// <summary>
    /// The same instant is given to the simulator and to the form's clock, so time-dependent text
    /// is the same on every run.
    /// </summary>
    public static readonly DateTimeOffset FixedNow = new(2026, 9, 19, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Returns 0 when no issue was recorded and 1 otherwise. A non-null onlyScenario limits the run
    /// to that simulator scenario and skips the scripted flows.
    /// </summary>
    public static async Task<int> RunAllAsync(string outDir, string? onlyScenario = null)
    {
        Directory.CreateDirectory(outDir);
        var sim = new SimBackend(FixedNow);
        using var form = new MainForm(sim, AgentLinks.Defaults, () => FixedNow)
        { StartPosition = FormStartPosition.Manual, Location = new Point(40, 40) };
        form.Show();
        var issues = new System.Text.StringBuilder();
        var geometry = new List<object>();

        // Refresh and Settle run before the current screen is read, so queued layout and screen
        // changes land first. The PNG covers the full form size, but Inspect is measured against
        // the client height.
        async Task Check(string name)
        {
            form.Refresh();
            await Settle();
            var screen = form.Screen(form.CurrentScreenId);
            // Render the whole form.
            using (var bmp = new Bitmap(form.Width, form.Height))
            { form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height)); bmp.Save(Path.Combine(outDir, name + ".png")); }

            var (bottom, problems) = Inspect(screen, form.ClientSize.Height);
            geometry.Add(new
            {
                scenario = name,
                screen = screen.Id,
                windowClient = new { w = form.ClientSize.Width, h = form.ClientSize.Height },
                contentBottom = bottom,
                issues = problems,
            });
            // Each finding is prefixed with scenario and screen id so entries in issues.txt can be
            // told apart.
            foreach (var p in problems) issues.AppendLine($"[{name}/{screen.Id}] {p}");
        }

        // A null filter matches every name.
        bool ShouldRun(string n) => onlyScenario is null || n == onlyScenario;

        // Simulator scenarios
        foreach (var name in SimBackend.ScenarioNames.Where(ShouldRun))
        {
            sim.Load(name);
            form.Refresh();
            // A chooser is loaded before capture, otherwise its placeholder state would be
            // inspected.
            if (form.Screen(form.CurrentScreenId) is ChooseAccountScreen chooser)
                await chooser.LoadAsync(false); // the manifest captures the real loaded state, not the placeholder
            await Check(name);
        }

        // The scripted steps load their own scenarios and depend on running in this order, so they
        // only run on a full pass.
        if (onlyScenario is null)
        {
            sim.Load("unlinked");

            // Revoke the link: the new-code screen a child returns to via the revoke flow
            form.StartPairing();
            await Check("pairing-after-revoke");

            sim.Load("first-install");

            // Pairing screen, empty and with a code typed in
            await Check("pairing");
            // The cast throws if the "pairing" screen is some other type.
            var pairing = (PairingScreen)form.Screen("pairing");
            pairing.CodeText = "K7P-4MX";
            await Check("pairing-filled");

            // Too-short code: format validator
            pairing.CodeText = "AB";
            await pairing.SubmitAsync();
            await Check("pairing-short-code");

            form.ShowPairingError();
            await Check("pairing-error");
            sim.Load("home-offline");
            form.OpenDiagnostics();
            await Check("diag-manual");

            // Child chooser: a configurable which-account-is-mine flow
            sim.Load("choose-account-many");
            form.Refresh();
            var many = (ChooseAccountScreen)form.Screen("choose-account");
            await many.LoadAsync(false);
            // Last throws when the scenario yields no rows. Scrolling comes before Select, so the
            // capture shows the chosen row.
            var last = many.Rows.Last();
            ((ScrollableControl)last.Parent!).ScrollControlIntoView(last);
            many.Select(last.Sid);
            await Check("choose-account-many-scrolled");

            sim.Load("choose-account");
            await Check("choose-account");
            var choose = (ChooseAccountScreen)form.Screen("choose-account");
            await choose.LoadAsync(false);
            choose.Select(SimBackend.SimAccounts[1].Sid); // row expands with Administrators warning
            choose.Select("S-1-5-21-77-77-77-1006");
            await choose.ConnectAsync();                               // taken confirmation step
            await Check("choose-account-taken");
            choose.ShowFinishLater();                                  // child-account info step
            await Check("finish-later-dialog");
            form.FinishAccountChoiceLater();                           // back through setup-complete
            await Check("setup-complete-later");
        }

        File.WriteAllText(Path.Combine(outDir, "geometry.json"), JsonSerializer.Serialize(geometry,
            new JsonSerializerOptions { WriteIndented = true }));
        // An empty buffer writes a fixed "no layout issues" line instead of an empty file.
        File.WriteAllText(Path.Combine(outDir, "issues.txt"), issues.Length == 0 ? "no layout issues\n" : issues.ToString());
        return issues.Length == 0 ? 0 : 1;
    }

    private static async Task Settle()
    {
        // Four rounds of DoEvents with a 40 ms pause, about 160 ms in all, let pending paints,
        // layout and awaited continuations run before capture.
        for (int i = 0; i < 4; i++) { Application.DoEvents(); await Task.Delay(40); }
    }

    /// <summary>Structural layout findings. Bounds are checked against each parent's client area.</summary>
    private static (int contentBottom, List<string> issues) Inspect(ScreenView screen, int windowHeight)
    {
        var issues = new List<string>();
        int bottom = 0;
        // The limit rectangle starts at the origin because child Bounds are relative to their
        // parent. IntersectsWith treats rectangles that only share an edge as not overlapping.
        void Walk(Control parent, Rectangle limit, string path)
        {
            // Hidden and zero-sized controls are left out, so collapsed placeholders raise neither
            // bounds nor overlap findings.
            var items = parent.Controls.Cast<Control>().Where(c => c.Visible && c.Width > 0 && c.Height > 0).ToList();
            // While the dialog is open, its siblings are skipped entirely, including their content
            // checks and overlap tests.
            if (items.OfType<FinishLaterDialog>().Any())
                items = items.OfType<FinishLaterDialog>().Cast<Control>().ToList(); // an open dialog covers its siblings
            // Children of an auto-scrolling parent may legitimately extend past it, so the
            // containment test is skipped there, but overlap is still checked.
            bool scrolls = parent is ScrollableControl sc && sc.AutoScroll;
            foreach (var c in items)
            {
                var where = $"{path}/{c.GetType().Name}({Describe(c)})";
                if (!scrolls && !limit.Contains(c.Bounds))
                    issues.Add($"{where} bounds {c.Bounds} exceed container {limit}");
                // Only direct children of the screen set the content bottom, and the dialog is
                // excluded.
                if (ReferenceEquals(parent, screen) && c is not FinishLaterDialog)
                    bottom = Math.Max(bottom, c.Bottom);
                CheckContent(c, where, issues);
                Walk(c, new Rectangle(Point.Empty, c.Size), where);
            }
            // Siblings must not overlap
            for (int i = 0; i < items.Count; i++)
                for (int j = i + 1; j < items.Count; j++)
                    if (items[i].Bounds.IntersectsWith(items[j].Bounds))
                        issues.Add($"{path}: {items[i].GetType().Name}({Describe(items[i])}) overlaps {items[j].GetType().Name}({Describe(items[j])})");
        }
        Walk(screen, new Rectangle(Point.Empty, screen.Size), screen.Id);

        // The margin is scaled for DPI, but the message still says 12px. Example: bottom 500 plus
        // margin 12 in a 510 px window gives 512 > 510, which is flagged.
        int margin = Theme.S(12, screen.DeviceDpi);
        if (bottom + margin > windowHeight)
            issues.Add($"content bottom {bottom}px leaves under 12px margin in a {windowHeight}px window");
        return (bottom, issues);
    }

    private static void CheckContent(Control c, string label, List<string> issues)
    {
        switch (c)
        {
            // Only the first matching case applies. Single-line text is compared by width, wrapped
            // text by the height it needs at the current width.
            case TextBlock tb when !tb.Wrap && tb.WidthOf() > tb.Width:
                issues.Add($"{label} text is clipped ({tb.WidthOf()}px > {tb.Width}px)"); break;
            case TextBlock tb when tb.Wrap && tb.HeightFor(tb.Width) > tb.Height:
                issues.Add($"{label} wrapped text is clipped ({tb.HeightFor(tb.Width)}px > {tb.Height}px)"); break;
            // The 44 px minimum is DPI-scaled in the same way as the margin.
            case PrimaryButton b when b.Height < Theme.S(44, b.DeviceDpi):
                issues.Add($"{label} touch target below 44px ({b.Height}px)"); break;
            case RowList list:
                var titleFont = Theme.Font(Weight.Medium, 13, list.DeviceDpi);
                var boldFont = Theme.Font(Weight.SemiBold, 13, list.DeviceDpi);
                foreach (var row in list.Rows)
                {
                    // The 100_000 limit makes each measurement an unbounded single line. Example:
                    // label 120 plus value 80 plus 54 padding is 254, flagged if the list is
                    // narrower.
                    int need = Theme.Measure(row.Label, titleFont, 100_000, TextFormatFlags.SingleLine).Width
                             + Theme.Measure(row.Value, boldFont, 100_000, TextFormatFlags.SingleLine).Width + Theme.S(54, list.DeviceDpi);
                    if (need > list.Width)
                        issues.Add($"{label} row '{row.Label}' needs {need}px but only {list.Width}px available");
                }
                break;
        }
    }

    /// <summary>
    /// Only text-bearing controls get a label; all others show empty parentheses in findings.
    /// </summary>
    private static string Describe(Control c) => c switch
    {
        TextBlock tb => Trim(tb.Text),
        PrimaryButton bt => Trim(bt.Text),
        QuietLink ql => Trim(ql.Text),
        _ => string.Empty,
    };
    /// <summary>
    /// Text over 24 characters keeps its first 24 plus an ellipsis, so a 30-character label becomes
    /// 25 characters.
    /// </summary>
    private static string Trim(string s) => s.Length > 24 ? s[..24] + "…" : s;
}
