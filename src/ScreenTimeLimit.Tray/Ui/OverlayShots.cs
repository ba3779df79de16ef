/*
 * Runs the lock overlay on its own and checks it. A hidden owner control, a fixed lock state and
 * English strings drive LockOverlay.Present. The run then prints whether Windows UI effects are on
 * and how many monitors the overlay covered. It screenshots every monitor at 0, 750 and 1700 ms
 * after presenting, saves each shot as a PNG in the given folder and prints the color of one pixel
 * near the corner. Finally it hides the overlay and returns 0 when the covered count equals the
 * monitor count, otherwise 1.
 */
using System.Drawing.Imaging;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// <summary>
/// Verification harness for the lock overlay (<c>--overlay-shots</c>): shows it over every monitor,
/// screenshots each one at a few points in the arrival, and reports whether animations are enabled
/// and whether it covered every screen. Plain output to stdout.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class OverlayShots
{
    public static async Task<int> RunAsync(string dir)
    {
        Directory.CreateDirectory(dir);

        // A throwaway control gives the overlay an owner whose handle exists.
        using var ui = new Control();
        _ = ui.Handle;
        using var overlay = new LockOverlay(ui);

        var state = new StateMessage(
            "LOCK",
            "OUTSIDE_HOURS",
            null,
            0,
            null,
            null,
            DateTimeOffset.UtcNow.AddHours(1),
            "Europe/Berlin",
            true,
            true,
            true,
            DateTimeOffset.UtcNow,
            null,
            PairingStatus.Paired,
            false,
            null,
            LinkStatus.Ok,
            LinkStatus.Ok,
            null,
            null,
            true,
            false,
            null,
            0,
            false,
            null,
            null,
            false);

        var started = DateTime.UtcNow;
        overlay.Present(Strings.For("en-US"), state, showAddChild: false);

        Console.WriteLine($"animations enabled: {SystemInformation.UIEffectsEnabled}");
        Console.WriteLine($"monitors: {Screen.AllScreens.Length}, covered: {overlay.ScreenCount}");
        // Coverage is judged once, right after Present, before any of the waits.
        var ok = overlay.ScreenCount == Screen.AllScreens.Length;

        foreach (var (label, atMs) in new[] { ("start", 0), ("middle", 750), ("end", 1_700) })
        {
            // Each wait is measured from the start, so time already spent on earlier screenshots
            // is subtracted. When a point is already past, the shot is taken at once.
            var wait = TimeSpan.FromMilliseconds(atMs) - (DateTime.UtcNow - started);
            if (wait > TimeSpan.Zero) await Task.Delay(wait);

            for (var i = 0; i < Screen.AllScreens.Length; i++)
            {
                var b = Screen.AllScreens[i].Bounds;
                using var bitmap = new Bitmap(b.Width, b.Height);
                using (var graphics = Graphics.FromImage(bitmap))
                    graphics.CopyFromScreen(b.Location, Point.Empty, b.Size);

                // Pixel (10, 10) is read as a sample of the overlay background. The bitmap has the
                // monitor's size, so this needs a monitor at least 11 pixels on each side.
                var corner = bitmap.GetPixel(10, 10);
                var file = Path.Combine(dir, $"overlay-{label}-monitor{i + 1}.png");
                bitmap.Save(file, ImageFormat.Png);
                Console.WriteLine(
                    $"{label,-6} monitor{i + 1} {b} t={(DateTime.UtcNow - started).TotalMilliseconds:0}ms " +
                    $"background=#{corner.R:X2}{corner.G:X2}{corner.B:X2} -> {file}");
            }
        }

        overlay.Conceal();
        Console.WriteLine(ok ? "PASS every monitor covered" : "FAIL some monitor not covered");
        return ok ? 0 : 1;
    }
}
