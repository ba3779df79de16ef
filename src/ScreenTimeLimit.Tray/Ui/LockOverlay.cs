using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// <summary>
/// The lock curtain: one borderless window over every screen that fades in through
/// <see cref="LockScreenFade"/>'s colours and tells the child why the computer is paused and until
/// when. Where the agent offers a parent unlock it takes the eight-digit code as it is typed;
/// reaching eight digits is the submission.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class LockOverlay : IDisposable
{
    private readonly Control _owner;
    private readonly Form _window;
    /// <summary>
    /// 30 ms while the fade runs; Paint switches it to one second once the fade is over.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 30 };
    private Strings _strings = Strings.For(null);
    private StateMessage? _state;
    private bool _showAddChild;
    private DateTime _fadeStart;
    private string _typed = string.Empty;
    private UnlockResultMessage? _result;
    /// <summary>
    /// MinValue means no lockout; LockedForSeconds clamps a past time to zero.
    /// </summary>
    private DateTime _lockedUntil = DateTime.MinValue;

    /// <param name="owner">A control on the UI thread whose handle exists; calls from other
    /// threads are marshalled through it.</param>
    public LockOverlay(Control owner)
    {
        _owner = owner;
        _window = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            ShowInTaskbar = false,
            TopMost = true,
            KeyPreview = true,
            Text = "Screen Time Limit",
        };
        // DoubleBuffered is protected on Control, so it is set through reflection; this keeps the
        // 30 ms repaints from flickering.
        typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(_window, true);
        _window.Paint += (_, e) => Paint(e.Graphics);
        _window.KeyPress += (_, e) => { OnUnlockKey(e.KeyChar); e.Handled = true; };
        // The child cannot close the curtain; only the agent's next state does.
        _window.FormClosing += (_, e) => e.Cancel = e.CloseReason == CloseReason.UserClosing;
        _tick.Tick += (_, _) => _window.Invalidate();
    }

    /// <summary>The child typed a complete code: its eight digits.</summary>
    public event Action<string>? UnlockSubmitted;

    public bool Visible => _window.Visible;

    /// <summary>How many of the monitors the window covers.</summary>
    public int ScreenCount { get; private set; }

    /// <param name="showAddChild">The lock is not enforced on this computer: the curtain says the
    /// limits are only monitored until the child is added in the parent app.</param>
    public void Present(Strings strings, StateMessage state, bool showAddChild)
    {
        if (_owner.InvokeRequired)
        {
            _owner.BeginInvoke(() => Present(strings, state, showAddChild));
            return;
        }
        _strings = strings;
        _state = state;
        _showAddChild = showAddChild;
        // Only a positive lockout moves the deadline; a state with zero leaves a running countdown
        // in place.
        if (state.UnlockLockedForSeconds > 0)
        {
            _lockedUntil = DateTime.UtcNow.AddSeconds(state.UnlockLockedForSeconds);
        }
        // Only a first showing clears the code and restarts the fade. A new state arriving while
        // the curtain is up keeps both.
        if (!_window.Visible)
        {
            _typed = string.Empty;
            _result = null;
            _fadeStart = DateTime.UtcNow;
            // One rectangle spanning all monitors: two 1920×1080 screens side by side give
            // 3840×1080. Gaps between unevenly sized monitors fall inside it too.
            _window.Bounds = Screen.AllScreens.Select(s => s.Bounds).Aggregate(Rectangle.Union);
            _window.Show();
            // A monitor counts only if its whole bounds lie inside the window, so a window clipped
            // or moved by the system shows fewer.
            ScreenCount = Screen.AllScreens.Count(s => _window.Bounds.Contains(s.Bounds));
            _tick.Start();
        }
        _window.Activate();
        _window.Refresh(); // paint now: the fade's first frame, not a blank window
    }

    public void Conceal()
    {
        if (_owner.InvokeRequired)
        {
            _owner.BeginInvoke(Conceal);
            return;
        }
        _tick.Stop();
        _window.Hide();
        _typed = string.Empty;
        _result = null;
    }

    /// <summary>The agent's answer to the code just typed.</summary>
    public void ShowUnlockResult(Strings strings, UnlockResultMessage result)
    {
        _strings = strings;
        _result = result;
        _typed = string.Empty;
        if (result.Status == UnlockStatus.Throttled)
        {
            _lockedUntil = DateTime.UtcNow.AddSeconds(result.RetryAfterSeconds);
        }
        _window.Invalidate();
    }

    /// <summary>One key of the code. Ignored while no unlock is offered or a lockout runs.</summary>
    internal void OnUnlockKey(char key)
    {
        // With no unlock offered or a lockout running, the key is swallowed without changing the
        // code.
        if (_state is not { ParentUnlockAvailable: true } || LockedForSeconds > 0) return;
        // Only the eighth digit submits: a key after it must not spend another attempt on the same code.
        var wasComplete = UnlockText.IsComplete(_typed);
        // Backspace on an empty code does nothing.
        if (key == '\b' && _typed.Length > 0)
        {
            _typed = _typed.Substring(0, _typed.Length - 1);
        }
        else if (char.IsDigit(key) && _typed.Length < ParentUnlockCode.Digits)
        {
            _typed += key;
            _result = null;
        }
        _window.Invalidate();
        // Fires only on the step to complete. Deleting the last digit and typing it again submits
        // again.
        if (!wasComplete && UnlockText.IsComplete(_typed))
        {
            UnlockSubmitted?.Invoke(_typed);
        }
    }

    /// <summary>The line under the code: a running lockout's countdown, else the agent's last answer.
    /// A lockout that has run out leaves no countdown behind.</summary>
    internal string? Answer => LockedForSeconds > 0
        ? UnlockText.Describe(_strings, new UnlockResultMessage(UnlockStatus.Throttled, 0, LockedForSeconds, 0))
        : _result is { Status: not UnlockStatus.Throttled } result ? UnlockText.Describe(_strings, result) : null;

    /// <summary>
    /// Rounds up: 4.1 seconds left shows as 5, and only a deadline actually passed shows 0.
    /// </summary>
    private long LockedForSeconds => (long)Math.Ceiling(Math.Max(0, (_lockedUntil - DateTime.UtcNow).TotalSeconds));

    private static Color ToColor(Rgb rgb) => Color.FromArgb(rgb.R, rgb.G, rgb.B);

    private void Paint(Graphics g)
    {
        var colors = LockScreenFade.At(DateTime.UtcNow - _fadeStart);
        g.Clear(ToColor(colors.Background));
        // The fading background is painted even before the first state, so the window is never
        // blank.
        if (_state is not { } state) return;

        var dpi = (int)Math.Round(g.DpiX);
        var message = TrayText.OverlayMessage(_strings, state.Reason, state.NextChangeAt, state.Timezone);
        var lines = new List<(string Text, Font Font, Color Color)>
        {
            (message, Theme.Font(Weight.SemiBold, 28, dpi), ToColor(colors.Text)),
        };
        if (state.ParentUnlockAvailable)
        {
            lines.Add((_strings.Get("overlay.unlockPrompt"), Theme.Font(Weight.Medium, 15, dpi), ToColor(colors.Hint)));
            lines.Add((_typed.Length == 0 ? "____-____" : UnlockText.FormatInput(_typed), Theme.Font(Weight.Bold, 36, dpi), ToColor(colors.Text)));
            // The answer line is always present, so the code does not move vertically when an
            // answer arrives.
            lines.Add((Answer ?? " ", Theme.Font(Weight.Regular, 15, dpi), ToColor(colors.Hint)));
        }
        if (_showAddChild)
        {
            lines.Add((_strings.Get("overlay.addChild"), Theme.Font(Weight.Regular, 13, dpi), ToColor(colors.Hint)));
        }

        var origin = _window.Bounds.Location;
        foreach (var screen in Screen.AllScreens)
        {
            var area = screen.Bounds;
            // Screen bounds are in desktop coordinates; the window's origin is the union's
            // top-left. With a monitor at (-1920, 0) as the leftmost, that monitor starts at x = 0
            // here.
            area.Offset(-origin.X, -origin.Y);
            // Keeps 40 px each side on narrow screens; elsewhere the text column is 720 scaled for
            // the DPI.
            var width = Math.Min(area.Width - 80, Theme.S(720, dpi));
            var flags = TextFormatFlags.WordBreak | TextFormatFlags.HorizontalCenter;
            var gap = Theme.S(24, dpi);
            var heights = lines.Select(l => Theme.Measure(l.Text, l.Font, width, flags).Height).ToList();
            // Centres the block on each monitor: a 1080-high screen with 400 px of lines and gaps
            // starts them at y = 340.
            var y = area.Top + (area.Height - heights.Sum() - gap * (lines.Count - 1)) / 2;
            for (var i = 0; i < lines.Count; i++)
            {
                Theme.DrawText(g, lines[i].Text, lines[i].Font, lines[i].Color,
                    new Rectangle(area.Left + (area.Width - width) / 2, y, width, heights[i]), flags);
                y += heights[i] + gap;
            }
        }

        // Past the fade, a repaint a second keeps a lockout countdown current.
        _tick.Interval = DateTime.UtcNow - _fadeStart < LockScreenFade.Duration ? 30 : 1000;
    }

    public void Dispose()
    {
        _tick.Dispose();
        _window.Dispose();
    }
}
