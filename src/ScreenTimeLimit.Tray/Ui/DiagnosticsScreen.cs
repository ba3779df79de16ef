/*
 * Shows the backend's diagnostic state as a banner and info rows, a retry button, help, support
 * and back links, an optional note and a version line. Bind rebuilds the content from
 * Host.Backend.State and ServiceReachable, then calls DoLayout to stack the controls from top to
 * bottom. A retry records the current time and the state's AsOf before asking the backend to
 * retry. Later Bind calls compare these against the latest state to decide when the button leaves
 * its disabled "checking" mode.
 */
namespace ScreenTimeLimit.Tray.Ui;

using System.Runtime.Versioning;
using ScreenTimeLimit.Core;

[SupportedOSPlatform("windows")]
internal sealed class DiagnosticsScreen : ScreenView
{
    /// <summary>
    /// A newer state clears the retry only after at least MinCheck has passed, so "checking" stays
    /// up for 800 ms or more. MaxCheck clears the retry after 15 s even if no newer state came.
    /// </summary>
    static readonly TimeSpan MinCheck = TimeSpan.FromMilliseconds(800);
    static readonly TimeSpan MaxCheck = TimeSpan.FromSeconds(15);

    readonly Banner _banner = new();
    readonly RowList _rows = new() { Dots = true };
    readonly CheckRow _include = new() { Checked = true };
    readonly PrimaryButton _tryAgain;
    readonly QuietLink _help, _support, _back;
    readonly TextBlock _note;
    readonly TextBlock _version;

    /// <summary>
    /// Non-null while a retry is pending; it holds the moment Try again was pressed.
    /// </summary>
    DateTimeOffset? _retryStartedAt;
    /// <summary>
    /// AsOf of the state before the retry, or MinValue when there was no state.
    /// </summary>
    DateTimeOffset _retryBaseline;
    /// <summary>
    /// Setting CanGoBack does not relayout; the change shows at the next Bind or DoLayout.
    /// </summary>
    bool _canGoBack;

    public DiagnosticsScreen(IScreenHost host)
        : base(host)
    {
        _tryAgain = Primary(StartRetry);
        _help = Link(() => host.OpenUrl(host.Links.HelpUrl));
        // Reads the checkbox at click time, not at construction.
        _support = Link(() => host.ContactSupport(_include.Checked));
        _back = Link(host.CloseDiagnostics, Theme.TextSubtle);
        _note = Txt(Weight.Medium, 12, Theme.Blocked, wrap: true);
        _version = Txt(Weight.Regular, 11, Theme.TextSubtle, wrap: true);
        Controls.AddRange([_banner, _rows, _include, _tryAgain, _help, _support, _back, _note, _version]);
    }

    public override string Id => "diagnostics";

    public bool CanGoBack
    {
        get => _canGoBack;
        set => _canGoBack = value;
    }

    public bool IncludeDiagnostics
    {
        get => _include.Checked;
        set => _include.Checked = value;
    }

    public void ShowNote(string text)
    {
        _note.Text = text;
        DoLayout();
    }

    public override void OnShown()
    {
        // Clears any ShowNote text each time the screen is shown.
        _note.Text = string.Empty;
        Bind();
        DoLayout();
    }

    void StartRetry()
    {
        _retryStartedAt = DateTimeOffset.UtcNow;
        _retryBaseline = Host.Backend.State?.AsOf ?? DateTimeOffset.MinValue;
        // Binds before calling Retry so the button is disabled and shows "checking" at once.
        Bind();
        Host.Backend.Retry();
    }

    public override void Bind()
    {
        var d = DiagnosticsView.Build(T, Host.Backend.State, Host.Backend.ServiceReachable);
        _banner.Problem = d.HasProblem;
        _banner.Title = d.Title;
        _banner.Body = d.Text;
        _banner.Invalidate();
        _rows.Rows = [.. d.Rows.Select(r => new InfoRow(r.Label, r.Value, r.Tone))];
        _include.Text = T.Get("diag.includeInfo");
        _include.Hint = T.Get("diag.includeInfo.hint");
        _include.Invalidate();
        _help.Text = T.Get("action.help");
        _support.Text = T.Get("action.contactSupport");
        _back.Text = T.Get("diag.back");
        _back.Visible = _canGoBack;

        // Example: a retry at t, and a newer AsOf arriving after 400 ms; a Bind then still shows
        // "checking" because 400 ms < MinCheck. A Bind at 800 ms or later clears it. With no newer
        // AsOf, only a Bind at 15 s or later clears it.
        if (_retryStartedAt is { } t)
        {
            var elapsed = DateTimeOffset.UtcNow - t;
            var fresh = (Host.Backend.State?.AsOf ?? DateTimeOffset.MinValue) > _retryBaseline;
            if ((fresh && elapsed >= MinCheck) || elapsed >= MaxCheck)
            {
                _retryStartedAt = null;
            }
        }
        _tryAgain.Text = _retryStartedAt is null ? T.Get("diag.tryAgain") : T.Get("diag.checking");
        _tryAgain.Enabled = _retryStartedAt is null;
        DoLayout();
    }

    public override void DoLayout()
    {
        var w = ContentWidth;
        var y = Pad - S(4);
        var bannerHeight = _banner.HeightFor(w);
        _banner.SetBounds(Pad, y, w, bannerHeight);
        y += bannerHeight + S(8);

        // Reserves room for four rows, whatever the number of rows given.
        var rowsHeight = _rows.HeightFor(4);
        _rows.SetBounds(Pad, y, w, rowsHeight);
        y += rowsHeight + S(10);

        var includeHeight = _include.HeightFor(w);
        _include.SetBounds(Pad, y, w, includeHeight);
        y += includeHeight + S(10);

        var buttonWidth = Math.Min(S(240), w);
        // Centres the button, at most 240 scaled pixels wide.
        _tryAgain.SetBounds((Width - buttonWidth) / 2, y, buttonWidth, S(44));
        y += S(44) + S(8);

        var links = _canGoBack ? new[] { _help, _support, _back } : new[] { _help, _support };
        y = PlaceLinks(y, links);
        if (!_canGoBack)
        {
            // A hidden back link is also shrunk to empty bounds, away from the placed links.
            _back.SetBounds(0, 0, 0, 0);
        }

        y += S(6);
        _note.Visible = _note.Text.Length > 0;
        y = PlaceText(_note, y, Pad, w);
        _version.Text = DiagnosticsView.VersionText(T, AppVersion.Current);
        var versionHeight = _version.HeightFor(w);
        // Pins the version 12 scaled pixels above the bottom, unless the content above reaches
        // lower; then it goes 8 below the note.
        PlaceText(_version, Math.Max(y + S(8), Height - versionHeight - S(12)), Pad, w);
    }
}
