using System.Drawing.Imaging;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// <summary>
/// Verification harness for the overlay's parent unlock panel (<c>--unlock-shots</c>): shows the
/// overlay with an unlock offered and screenshots the first monitor in each state the child meets:
/// empty, part typed, a wrong code, the lockout, and the lockout run out. Passes when the code went
/// out once, at the eighth digit (a ninth key and Enter after it send nothing), and no countdown
/// is left once the lockout has run out.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class UnlockShots
{
    public static async Task<int> RunAsync(string dir)
    {
        Directory.CreateDirectory(dir);
        using var ui = new Control();
        _ = ui.Handle;
        using var overlay = new LockOverlay(ui);
        var strings = Strings.For("en-US");
        var submitted = new List<string>();
        overlay.UnlockSubmitted += submitted.Add;

        var state = new StateMessage("LOCK", "LIMIT_REACHED", 0, 7200, 7200, new Core.Models.AllowedHours("WINDOW", "08:00", "20:00"),
            DateTimeOffset.UtcNow.AddHours(10), "Europe/Berlin", ShowOverlay: true, Enforcing: true, Connected: true,
            AsOf: DateTimeOffset.UtcNow, ParentUnlockAvailable: true);
        overlay.Present(strings, state, showAddChild: false);

        var steps = new (string Name, Action Step)[]
        {
            ("empty", () => { }),
            ("typed", () => { foreach (var c in "12345") overlay.OnUnlockKey(c); }),
            ("invalid", () =>
            {
                foreach (var c in "6789\r") overlay.OnUnlockKey(c);
                overlay.ShowUnlockResult(strings, new UnlockResultMessage(UnlockStatus.Invalid, 3, 0, 0));
            }),
            ("throttled", () => overlay.ShowUnlockResult(strings, new UnlockResultMessage(UnlockStatus.Throttled, 0, 300, 0))),
            ("expired", () => overlay.ShowUnlockResult(strings, new UnlockResultMessage(UnlockStatus.Throttled, 0, 1, 0))),
        };
        foreach (var (name, step) in steps)
        {
            step();
            // Past the fade, so each shot shows the settled colours.
            for (var waited = 0; waited < LockScreenFade.Duration.TotalMilliseconds + 300; waited += 50)
            {
                Application.DoEvents();
                await Task.Delay(50);
            }
            var b = Screen.PrimaryScreen.Bounds;
            using var bitmap = new Bitmap(b.Width, b.Height);
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.CopyFromScreen(b.Location, Point.Empty, b.Size);
            var file = Path.Combine(dir, $"unlock-{name}.png");
            bitmap.Save(file, ImageFormat.Png);
            Console.WriteLine($"{name,-9} -> {file}");
        }

        var expired = overlay.Answer;
        overlay.Conceal();
        var ok = submitted.SequenceEqual(["12345678"]);
        Console.WriteLine(ok ? "PASS the typed code was submitted once, at eight digits" : "FAIL submitted: " + string.Join(",", submitted));
        Console.WriteLine(expired is null ? "PASS no countdown once the lockout ran out" : "FAIL after the lockout: " + expired);
        return ok && expired is null ? 0 : 1;
    }
}
