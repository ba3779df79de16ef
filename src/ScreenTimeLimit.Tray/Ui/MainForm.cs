/*
 * Hosts a fixed set of screens and decides which one is visible. Each Refresh reads the backend's
 * state and reachability and gets a route from UiRouter. It then adjusts that route with local
 * flags (pairing flow, manual or dismissed diagnostics, confirmation sent, account choice
 * deferred) to pick a screen id. Refresh runs on construction, every second from a timer, after
 * each backend Changed event posted through BeginInvoke, and after every user action that sets a
 * flag. When the user closes the window it is hidden, or on the account chooser a finish-later
 * prompt is shown instead.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Runtime.Versioning;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

[SupportedOSPlatform("windows")]
internal sealed class MainForm : Form, IScreenHost
{
    /// <summary>
    /// The route alone cannot tell the not-linked screen from the pairing form or the pairing
    /// error. This flow adds that distinction.
    /// </summary>
    private enum Flow { None, Pairing, PairingError }

    private readonly IUiBackend _backend;
    private Strings _strings;
    /// <summary>
    /// Starts null, so the first UpdateStrings call always applies the locale.
    /// </summary>
    private string _localeTag;
    private ScreenView? _current;
    private readonly Dictionary<string, ScreenView> _screens = new();
    /// <summary>
    /// A once-per-second refresh keeps time-dependent backend values and screens current even when
    /// no backend event arrives.
    /// </summary>
    private readonly System.Windows.Forms.Timer _tick = new() { Interval = 1000 };
    private Flow _flow = Flow.None;
    /// <summary>
    /// Set when the user opens diagnostics from home. It turns a Home route into the diagnostics
    /// screen.
    /// </summary>
    private bool _manualDiagnostics;
    /// <summary>
    /// Set when the user closes diagnostics that the router chose. Home is then shown instead, but
    /// only while paired and reachable.
    /// </summary>
    private bool _dismissedDiagnostics;
    /// <summary>
    /// Set on acknowledgement and cleared once the state reports ConfirmationPending false. While
    /// set, a SetupComplete route shows home.
    /// </summary>
    private bool _confirmationSent;
    /// <summary>
    /// Set by finish-later so the router can skip the account choice. OnVisibleChanged clears it
    /// when the form is shown again.
    /// </summary>
    private bool _accountChoiceDeferred;

    /// <summary>
    /// Must return false when the URL could not be opened. Callers then show a note on the
    /// diagnostics screen.
    /// </summary>
    public Func<string, bool> UrlOpener { get; set; } = ShellOpen;

    public MainForm(IUiBackend backend, AgentLinks links, Func<DateTimeOffset>? clock = null)
    {
        _backend = backend;
        Links = links;
        Clock = clock ?? (() => DateTimeOffset.UtcNow);
        _strings = Strings.For(CultureInfo.CurrentUICulture.Name);

        Text = "Screen Time Limit";
        // Scaling is turned off because sizes are computed explicitly from the DPI in
        // ApplyClientSize.
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Bg;
        DoubleBuffered = true;

        // If the embedded resource is missing, the form keeps its default icon.
        using var icon = typeof(MainForm).Assembly.GetManifestResourceStream("app.ico");
        if (icon is not null)
        {
            Icon = new Icon(icon);
        }

        // Each screen is built once and stored by its Id. Resolve must return only these ids, or
        // the dictionary lookup in Refresh throws.
        var screens = new ScreenView[]
        {
            new WaitScreen(this, "starting", "starting.text"),
            new WaitScreen(this, "connecting", "connecting.text"),
            new NotLinkedScreen(this),
            new PairingScreen(this),
            new PairingErrorScreen(this),
            new ChooseAccountScreen(this),
            new SetupCompleteScreen(this),
            new HomeScreen(this),
            new DiagnosticsScreen(this),
        };
        foreach (var screen in screens)
        {
            screen.Dock = DockStyle.Fill;
            _screens[screen.Id] = screen;
            Controls.Add(screen);
        }

        ApplyClientSize();
        // Handlers are attached only after all screens exist, because Refresh looks screens up.
        _backend.Changed += OnBackendChanged;
        _tick.Tick += (_, _) => Refresh();
        _tick.Start();
        Refresh();
    }

    public Strings Strings => _strings;
    public AgentLinks Links { get; }
    public IUiBackend Backend => _backend;
    public DateTimeOffset Now => Clock();
    public Func<DateTimeOffset> Clock { get; }
    public string CurrentScreenId => _current?.Id ?? string.Empty;

    public ScreenView Screen(string id) => _screens[id];

    public event Action? AttentionRequested;

    public void Refresh()
    {
        // The timer or a posted BeginInvoke can still call this after the form is disposed.
        if (IsDisposed)
        {
            return;
        }

        var state = _backend.State;
        UpdateStrings(state);
        // Resolve also updates the flow flags, so it has to run on every refresh.
        var target = Resolve(state, _backend.ServiceReachable);
        var screen = _screens[target];
        // Hide, OnShown and AttentionRequested run once per switch, not on every tick.
        var screenChanged = !ReferenceEquals(_current, screen);
        if (screenChanged)
        {
            _current?.Hide();
            _current = screen;
            screen.Visible = true;
            screen.BringToFront();
        }

        if (screen is DiagnosticsScreen diag)
        {
            // Back is offered only when paired and reachable, the same condition under which a
            // dismissal in Resolve returns to home.
            diag.CanGoBack = state is { Pairing: PairingStatus.Paired } && _backend.ServiceReachable;
        }

        if (screenChanged)
        {
            screen.OnShown();
            // These screens are waiting on the user, so subscribers are told to draw attention to
            // the window.
            if (target is "not-linked" or "choose-account" or "setup-complete")
            {
                AttentionRequested?.Invoke();
            }
        }

        // A hidden form skips binding on timer ticks, but a newly chosen screen is still bound
        // once.
        if (Visible || screenChanged)
        {
            screen.Bind();
            screen.DoLayout();
        }
    }

    public void OpenPairing()
    {
        var state = _backend.State;
        // Ignored unless the agent reports the unpaired status.
        if (state is { Pairing: PairingStatus.Unpaired })
        {
            _flow = Flow.Pairing;
            Refresh();
        }
    }

    private string Resolve(StateMessage? state, bool reachable)
    {
        // Once routing moves past pairing, the flow is reset, so a later unpaired state starts
        // again at not-linked.
        var route = UiRouter.Route(state, reachable, _accountChoiceDeferred);
        if (route is UiScreen.ChooseAccount or UiScreen.SetupComplete or UiScreen.Home or UiScreen.Diagnostics)
        {
            _flow = Flow.None;
        }

        // Only an explicit false clears the flag. A null state keeps it.
        if (state is { ConfirmationPending: false })
        {
            _confirmationSent = false;
        }

        // A dismissal lasts only while the router keeps choosing diagnostics.
        if (route != UiScreen.Diagnostics)
        {
            _dismissedDiagnostics = false;
        }

        // Examples: a Home route with _manualDiagnostics set gives "diagnostics". A Diagnostics
        // route, dismissed, paired and reachable gives "home".
        return route switch
        {
            UiScreen.Starting => "starting",
            UiScreen.Connecting => "connecting",
            UiScreen.NotLinked => _flow is Flow.Pairing or Flow.PairingError
                ? (_flow == Flow.PairingError ? "pairing-error" : "pairing")
                : "not-linked",
            UiScreen.Pairing => _flow == Flow.PairingError ? "pairing-error" : "pairing",
            UiScreen.ChooseAccount => "choose-account",
            UiScreen.SetupComplete => _confirmationSent ? "home" : "setup-complete",
            UiScreen.Home => _manualDiagnostics ? "diagnostics" : "home",
            _ => _dismissedDiagnostics && state is { Pairing: PairingStatus.Paired } && reachable
                ? "home"
                : "diagnostics",
        };
    }

    private void UpdateStrings(StateMessage? state)
    {
        // The agent's locale wins over the UI culture. Strings and fonts are reloaded only when
        // the tag changes.
        var tag = state?.Locale ?? CultureInfo.CurrentUICulture.Name;
        if (tag == _localeTag)
        {
            return;
        }

        _localeTag = tag;
        _strings = Strings.For(tag);
        Theme.UseSystemFontForScript(tag.StartsWith("ru", StringComparison.OrdinalIgnoreCase));
    }

    private void OnBackendChanged()
    {
        // Changed may arrive off the UI thread, so Refresh is posted through BeginInvoke. Before
        // the handle exists, nothing is posted.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        try
        {
            // Catches the case where the handle is destroyed between the check above and this
            // call.
            BeginInvoke((Action)Refresh);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// StartPairing and ShowPairingForm set the same flow. CancelPairing returns to the plain
    /// route.
    /// </summary>
    public void StartPairing() => Go(Flow.Pairing);

    public void ShowPairingError() => Go(Flow.PairingError);

    public void ShowPairingForm() => Go(Flow.Pairing);

    public void CancelPairing() => Go(Flow.None);

    public void OpenDiagnostics()
    {
        _manualDiagnostics = true;
        // Clearing the dismissal ensures diagnostics show even if they were closed earlier.
        _dismissedDiagnostics = false;
        Refresh();
    }

    public void CloseDiagnostics()
    {
        _manualDiagnostics = false;
        // Also marks the dismissal, so a diagnostics route chosen by the router falls back to home
        // when it can.
        _dismissedDiagnostics = true;
        Refresh();
    }

    public void ConfirmationAcknowledged()
    {
        // Setting this before Refresh moves to home at once, before the agent's state clears
        // ConfirmationPending.
        _confirmationSent = true;
        _backend.ConfirmationShown();
        Refresh();
    }

    public void FinishAccountChoiceLater()
    {
        _accountChoiceDeferred = true;
        Refresh();
    }

    public void OpenUrl(string url)
    {
        if (!UrlOpener(url) && _current is DiagnosticsScreen diag)
        {
            diag.ShowNote(_strings.Get("action.openFailed"));
        }
    }

    /// <summary>
    /// The report is requested only when the service is reachable. Otherwise the info is built with
    /// a null report, as it also is when the 3-second request times out.
    /// </summary>
    public async void ContactSupport(bool includeDiagnostics)
    {
        try
        {
            DiagnosticsInfo? info = null;
            var state = _backend.State;
            var reachable = _backend.ServiceReachable;
            if (includeDiagnostics)
            {
                DiagnosticsReportMessage? report = null;
                if (reachable)
                {
                    report = await _backend.RequestReportAsync();
                }

                info = DiagnosticsView.Info(_strings, state, report, reachable);
            }

            var url = SupportReport.Compose(Links.SupportEmail, _strings, info, includeDiagnostics);
            if (!UrlOpener(url))
            {
                (_current as DiagnosticsScreen)?.ShowNote(_strings.Get("mail.failed", Links.SupportEmail));
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException)
        {
            (_current as DiagnosticsScreen)?.ShowNote(_strings.Get("mail.failed", Links.SupportEmail));
        }
    }

    private void Go(Flow flow)
    {
        _flow = flow;
        Refresh();
    }

    private void ApplyClientSize()
    {
        // A base size of 520 by 420, recomputed on every DPI change.
        ClientSize = new Size(Theme.S(520, DeviceDpi), Theme.S(420, DeviceDpi));
    }

    // Mono has no DeviceDpi and no OnDpiChanged (a form overriding it does not load there):
    // the DPI is read through Theme, and Windows' WM_DPICHANGED is caught here.
    private new int DeviceDpi => Theme.DpiOf(this);

    private const int WmDpiChanged = 0x02E0;

    protected override void WndProc(ref Message m)
    {
        // The base handles the message first. A DPI change then resizes the client area and lays
        // out the current screen again.
        base.WndProc(ref m);
        if (m.Msg != WmDpiChanged) return;
        ApplyClientSize();
        _current?.DoLayout();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Showing the form again undoes finish-later, so the router may return to the account
        // choice.
        if (Visible && _accountChoiceDeferred)
        {
            _accountChoiceDeferred = false;
            Refresh();
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close is cancelled. Closes for any other reason go ahead normally.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            // On the account chooser, a close shows the finish-later prompt unless a dialog is
            // already open. Everywhere else it just hides the form.
            if (_current is ChooseAccountScreen chooser && !chooser.DialogOpen)
            {
                chooser.ShowFinishLater();
            }
            else
            {
                Hide();
            }

            return;
        }

        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaching the handler stops the backend from keeping this form alive and calling
            // into it.
            _tick.Dispose();
            _backend.Changed -= OnBackendChanged;
        }

        base.Dispose(disposing);
    }

    private static bool ShellOpen(string url)
    {
        try
        {
            // Shell execution opens the URL with its registered handler. The returned process is
            // disposed at once, and any of the listed exceptions yields false.
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            return false;
        }
    }
}
