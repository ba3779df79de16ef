using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Tray.Ui;

namespace ScreenTimeLimit.Tray;

// Tray shows state and pairing only — no settings.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class TrayContext : ApplicationContext
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool LockWorkStation();

    // Logoff-race icon reassertion: how long it runs and how often, in one-second ticks.
    private const int ReassertWindowSeconds = 120;
    private const int ReassertEverySeconds = 5;

    private readonly Control _ui;
    private readonly NotifyIcon _icon;
    private readonly PipeClient _client;
    private readonly SessionMonitor _session;
    private readonly System.Windows.Forms.Timer _tick;
    private readonly CancellationTokenSource _cts;
    private readonly LockOverlay _overlay;
    private readonly MainForm _main;
    private readonly ShowWindowSignal _showSignal;
    private readonly UnpairedWindowTrigger _unpairedWindow = new();
    private StateMessage? _state;
    /// <summary>
    /// int.MaxValue means no balloon has been shown yet in the current warning period.
    /// </summary>
    private int _lastWarnBucket = int.MaxValue;
    private Strings _strings = Strings.For(CultureInfo.CurrentUICulture.Name);   // user culture
    private string? _localeTag;     // the console's config locale rides the state message

    private readonly ToolStripMenuItem _menuStatus = new();
    private readonly ToolStripMenuItem _menuConnect = new() { Visible = false };
    private readonly ToolStripMenuItem _menuExit = new();

    public TrayContext(string showSignalName, bool showWindow)
    {
        _ui = new Control();
        _cts = new CancellationTokenSource();
        // Forces the handle to exist now, so BeginInvoke from pipe threads works before any form
        // is shown.
        _ = _ui.Handle;
        _overlay = new LockOverlay(_ui);
        var suffix = Environment.GetEnvironmentVariable("SCREENTIMELIMIT_PIPE");
        // An unset or empty SCREENTIMELIMIT_PIPE falls back to the default pipe name; "." is the
        // local machine.
        _client = new PipeClient(suffix is { Length: > 0 } ? suffix : "ScreenTimeLimit.Agent", ".");
        _client.Received += OnMessage;
        _overlay.UnlockSubmitted += code => _client.SendAsync(new UnlockRequestMessage(code));
        // _session is still unassigned when this handler is bound, so a connect that fires before
        // then reports unlocked.
        _client.Connected += () => _client.SendAsync(new HelloMessage(true, _session?.Locked ?? false));
        _session = new SessionMonitor();
        _session.Changed += locked => _client.SendAsync(new SessionMessage(true, locked));
        // The console's action links come from the installation's binary directory.
        var links = AgentLinks.Load(AppContext.BaseDirectory);
        _main = new MainForm(new PipeBackend(_client), links, null);
        _main.AttentionRequested += () => Show(_main);

        using var stream = typeof(TrayContext).Assembly.GetManifestResourceStream("app.ico");
        // Without the embedded icon the tray uses the stock shield icon rather than failing.
        var icon = stream is null ? SystemIcons.Shield : new Icon(stream, SystemInformation.SmallIconSize);

        _icon = new NotifyIcon
        {
            Text = "Screen Time Limit",
            Visible = true,
            Icon = icon,
            ContextMenuStrip = BuildMenu()
        };
        _icon.DoubleClick += (_, _) => Show(_main);

        _tick = new System.Windows.Forms.Timer { Interval = 1000 };
        _tick.Tick += (_, _) => { RefreshUi(); ReassertIconAfterLogon(); };
        _tick.Start();

        // Not awaited: the client runs in the background until Quit cancels the token.
        _client.RunAsync(_cts.Token);
        // The signal may fire on another thread, so showing the window is marshalled onto the UI
        // thread.
        _showSignal = new ShowWindowSignal(showSignalName, () => OnUi(() => Show(_main)));
        // Open the window on start when asked to.
        if (showWindow)
            OnUi(() => Show(_main));
    }

    // Marshal onto the UI thread; once the marshalling control is gone during shutdown, this is a no-op.
    private void OnUi(Action action)
    {
        try { if (!_ui.IsDisposed) _ui.BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private ContextMenuStrip BuildMenu()
    {
        _menuStatus.Click += (_, _) => Show(_main);
        _menuConnect.Click += (_, _) => { _main.OpenPairing(); Show(_main); };
        _menuExit.Click += (_, _) => Quit();
        LocalizeMenu();

        var menu = new ContextMenuStrip();
        menu.Items.Add(_menuStatus);
        menu.Items.Add(_menuConnect);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_menuExit);
        return menu;
    }

    private void LocalizeMenu()
    {
        _menuStatus.Text = _strings.Get("menu.status");
        _menuConnect.Text = _strings.Get("menu.connect");
        _menuExit.Text = _strings.Get("menu.exit");
    }

    private void OnMessage(object message)
    {
        // A lock command locks the workstation; a failure is only logged.
        if (message is LockMessage)
        {
            // LockWorkStation is Windows' own (user32); elsewhere the overlay is the whole lock.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            // GetLastWin32Error is meaningful here because the import declares SetLastError.
            if (!LockWorkStation())
                Program.Log("LockWorkStation", new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()));
            return;
        }
        // A verdict about the code just typed goes straight to the overlay.
        if (message is UnlockResultMessage result)
        {
            OnUi(() => _overlay.ShowUnlockResult(_strings, result));
            return;
        }
        // Anything other than a state message is dropped, as is any message arriving after the
        // control was disposed.
        if (_ui.IsDisposed || message is not StateMessage state) return;
        try
        {
            _ui.BeginInvoke(() =>
            {
                // _state is written only on the UI thread, where RefreshUi reads it on each tick.
                _state = state;
                ApplyState(state);
            });
        }
        catch (InvalidOperationException) { } // control handle gone (shutdown race)
    }

    private void ApplyState(StateMessage state)
    {
        // Strings follow the console's locale (a switch must not wait for a relaunch), else the user culture.
        var tag = state.Locale ?? CultureInfo.CurrentUICulture.Name;
        // Strings are rebuilt only on a change, so not every state message relocalizes the menu.
        if (tag != _localeTag)
        {
            _localeTag = tag;
            _strings = Strings.For(tag);
            LocalizeMenu();
        }
        _menuConnect.Visible = state.Pairing == PairingStatus.Unpaired;
        // At most once per run; see UnpairedWindowTrigger.
        if (_unpairedWindow.ShouldOpen(state.Pairing)) Show(_main);
        RefreshUi();
        if (state.ShowOverlay)
            _overlay.Present(_strings, state, !state.Enforcing);
        else if (_overlay.Visible)
            _overlay.Conceal();
        MaybeWarnToast(state);
    }

    private int _ticksSinceStart;

    // Logoff-race reassertion: explorer's logoff cleanup can drop the tray registration after this
    // process already set up its icon. For the first two minutes of a run, every five seconds, this
    // cycles NotifyIcon.Visible off and on so the icon is registered again.
    private void ReassertIconAfterLogon()
    {
        _ticksSinceStart++;
        // Fires on ticks 5, 10, … 120: 24 reassertions, and never again after that.
        if (_ticksSinceStart > ReassertWindowSeconds || _ticksSinceStart % ReassertEverySeconds != 0) return;
        _icon.Visible = false;
        _icon.Visible = true;
    }

    private void RefreshUi()
    {
        var tip = TrayText.Tooltip(_strings, _state, DateTimeOffset.UtcNow);
        // The NotifyIcon text setter rejects text longer than its limit, so the tooltip is cut to
        // fit.
        _icon.Text = Truncate(tip, 63);   // NotifyIcon text is capped (63 chars)
    }

    // The warning balloon: one per crossing of the 10, 5 and 1 minute marks, judged against the
    // tray's own clock.
    private void MaybeWarnToast(StateMessage state)
    {
        // Leaving WARN resets the marks, so the next warning period balloons again from the start.
        if (state.Verdict != "WARN") { _lastWarnBucket = int.MaxValue; return; }
        // An unknown lock time counts as zero seconds, which lands in the 1-minute bucket.
        var seconds = TrayText.SecondsUntilLock(state, DateTimeOffset.UtcNow) ?? 0;
        // For example, 290 s left falls in bucket 5, while more than 600 s falls in no bucket.
        var bucket = seconds <= 60 ? 1 : seconds <= 300 ? 5 : seconds <= 600 ? 10 : int.MaxValue;
        // Only a smaller bucket than the last one shows a balloon. Each mark shows at most once
        // per period, and a mark that was skipped over is not shown late.
        if (bucket >= _lastWarnBucket) return;
        _lastWarnBucket = bucket;
        _icon.ShowBalloonTip(5000, _strings.Get("warn.title"), TrayText.WarnToast(_strings, state, seconds), ToolTipIcon.Info);
    }

    private static void Show(Form form)
    {
        form.Show();
        // Restores a minimized window before bringing it forward.
        form.WindowState = FormWindowState.Normal;
        form.BringToFront();
        form.Activate();
        // A moment as top-most lifts the window above a full-screen foreground app; it is released
        // again right away so it is never pinned on top.
        form.TopMost = true;
        form.TopMost = false;
    }

    private void Quit()
    {
        // Stops the pipe loop before leaving the message loop.
        _cts.Cancel();
        // Hidden first, so the icon does not linger in the tray after exit.
        _icon.Visible = false;
        ExitThread();
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _showSignal.Dispose();
            _tick.Dispose();
            _session.Dispose();
            _icon.Dispose();
            _overlay.Dispose();
            _main.Dispose();
            _ui.Dispose();
            _cts.Dispose();
        }
        base.Dispose(disposing);
    }
}
