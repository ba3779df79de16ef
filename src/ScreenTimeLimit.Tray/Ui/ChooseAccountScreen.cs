using System.Drawing.Drawing2D;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// Choosing the child's Windows account. Lists the local accounts without preselecting
/// any (the child has to recognise their own name before connecting).
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ChooseAccountScreen : ScreenView
{
    public override string Id => "choose-account";

    public bool DialogOpen => _dialog.Visible;
    public string? SelectedSid => _selected;
    /// <summary>
    /// Rebuilt from the list's child controls on each read, so it reflects the latest RebuildRows.
    /// </summary>
    public IReadOnlyList<AccountRow> Rows => _list.Controls.OfType<AccountRow>().ToList();

    private readonly TextBlock _title;
    private readonly TextBlock _text;
    private readonly Panel _list;
    private readonly TextBlock _stateTitle;
    private readonly TextBlock _stateText;
    // The warning note only shows when the chosen account is an administrator.
    private readonly WarningNote _warning = new();
    private readonly QuietLink _howTo;
    private readonly TextBlock _note;
    private readonly SecondaryButton _refresh = new();
    private readonly PrimaryButton _connect;
    private readonly QuietLink _later;
    private readonly FinishLaterDialog _dialog;

    private IReadOnlyList<AccountOption> _accounts = Array.Empty<AccountOption>();
    // Where reading the accounts stands: loading, ready (with a list or empty) or failed.
    // Only "ready" enables connecting.
    private Load _load;
    /// <summary>
    /// Holds a SID. Null means nothing is chosen, which keeps Connect disabled.
    /// </summary>
    private string? _selected;
    private bool _refreshing;
    /// <summary>
    /// The shared request. It is cleared when it finishes, so the next call starts a new one.
    /// </summary>
    private Task? _inflight;
    private bool _refreshFailed;
    private bool _submitting;
    private string? _submitErrorKey;

    public ChooseAccountScreen(IScreenHost host) : base(host)
    {
        _title = Txt(Weight.Bold, 22f);
        _text = Txt(Weight.Regular, 13f, Theme.TextMuted);
        _list = new Panel { AutoScroll = true, BackColor = Theme.Bg };
        _stateTitle = Txt(Weight.Bold, 15f);
        _stateText = Txt(Weight.Regular, 13f, Theme.TextMuted);
        _note = Txt(Weight.Regular, 12f, Theme.Blocked);
        _howTo = Link(() => Host.OpenUrl(MicrosoftSupport.CreateAccountUrl(Host.Backend.State?.Locale)));
        _later = Link(() => ShowFinishLater());
        _connect = Primary(() => ConnectAsync());

        _refresh.BackColor = BackColor;
        _refresh.Click += (_, _) => LoadAsync(manual: true);
        _warning.BackColor = BackColor;

        // The dialog covers the whole screen and starts hidden.
        _dialog = new FinishLaterDialog(host) { Visible = false };
        // Closing shows every control again, then Bind and DoLayout decide which of them stay
        // visible.
        _dialog.Closed += () =>
        {
            foreach (Control child in Controls)
                if (child != _dialog) child.Visible = true;
            BindAndLayout();
        };

        Controls.AddRange(new Control[] { _title, _text, _list, _stateTitle, _stateText, _warning, _howTo,
                          _note, _refresh, _connect, _later, _dialog });
    }

    public override void OnShown()
    {
        // Each opening starts clean: no dialog, no choice and no leftover message.
        _dialog.Visible = false;
        _selected = null;
        _submitErrorKey = null;
        // Always reloads on opening: an account created a moment ago shows up.
        LoadAsync(manual: false);
    }

    public void ShowFinishLater()
    {
        // The snapshot is taken before the other controls are hidden, so the backdrop shows the
        // screen as it was.
        _dialog.Open(this);
        foreach (Control child in Controls)
            if (child != _dialog) child.Visible = false;
        DoLayout();
    }

    public void Select(string sid)
    {
        _selected = sid;
        // Starting the choice over clears the previous message.
        _submitErrorKey = null;
        Bind();
        DoLayout();
    }

    /// Asks for this computer's local accounts. Only the silent read
    /// (<paramref name="manual"/> false) goes back to the loading state; the manual one
    /// (the "Refresh" button) keeps the list in view. Two calls at the same time
    /// share a single request.
    public Task LoadAsync(bool manual)
    {
        // A call made while another is running gets the same task, and its manual flag is ignored.
        _inflight ??= LoadCoreAsync(manual);
        return _inflight;
    }

    private async Task LoadCoreAsync(bool manual)
    {
        // The finally clears the shared task even when the fetch throws, so later loads are not
        // stuck on a faulted task.
        try { await FetchAsync(manual); }
        finally { _inflight = null; }
    }

    private async Task FetchAsync(bool manual)
    {
        _refreshing = true;
        _refreshFailed = false;
        // A manual refresh keeps the current state, so a loaded list stays visible while it
        // reloads.
        if (!manual) _load = Load.Loading;
        BindAndLayout();
        var result = await Host.Backend.RequestAccountsAsync();
        _refreshing = false;

        // A null result counts as a failure too.
        if (result is { Ok: true })
        {
            // Sorted by name in the user's culture, ignoring case.
            _accounts = result.Accounts.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            _load = Load.Ready;
            // A choice that dropped out of the list is discarded.
            if (_selected is not null && _accounts.All(a => a.Sid != _selected)) _selected = null;
            RebuildRows();
        }
        else
        {
            // A failure always gives the note; it only changes the state while the list was not
            // ready yet, so as not to wipe what was already loaded.
            _refreshFailed = true;
            if (_load != Load.Ready) _load = Load.Failed;
        }
        BindAndLayout();
    }

    public async Task ConnectAsync()
    {
        // Without a choice, or with a submission already in flight, this does nothing.
        if (_selected is not { } sid || _submitting) return;
        _submitting = true;
        _submitErrorKey = null;
        BindAndLayout();

        var result = await Host.Backend.ChooseAccountAsync(sid);
        _submitting = false;

        if (result.Ok) { BindAndLayout(); return; }
        switch (result.Reason)
        {
            // The account was taken or removed in the meantime: drop the choice and list the
            // accounts again.
            case "ACCOUNT_ASSIGNED" or "ACCOUNT_NOT_FOUND":
                _submitErrorKey = "choose.failedGone";
                _selected = null;
                // Re-lists asynchronously: the screen is not held up by a slow request.
                _ = LoadAsync(manual: true);
                break;
            case "CHILD_ACCOUNT_ALREADY_SET":
                // The child is already connected — pick up from the real state.
                Host.Backend.Retry();
                break;
            default:
                _submitErrorKey = "choose.failedNetwork";
                break;
        }
        BindAndLayout();
    }

    public override void Bind()
    {
        var child = Host.Backend.State?.ChildName ?? string.Empty;
        _title.Text = T.Get("choose.title");
        _text.Text = T.Get("choose.text", child);
        _howTo.Text = T.Get("choose.howToCreate");
        _later.Text = T.Get("choose.later");
        _refresh.Text = _refreshing ? T.Get("choose.refreshing") : T.Get("choose.refresh");
        _refresh.Busy = _refreshing;
        _refresh.Enabled = !_refreshing;
        _connect.Text = _submitting ? T.Get("choose.connecting") : T.Get("choose.connect");
        // Connect needs a choice, no submission in flight, and a ready list.
        _connect.Enabled = _selected is not null && !_submitting && _load == Load.Ready;

        // The list's detail: loading, the empty state, or neither.
        (_stateTitle.Text, _stateText.Text) = _load switch
        {
            Load.Loading => (T.Get("choose.loading"), string.Empty),
            Load.Ready when _accounts.Count == 0 => (T.Get("choose.emptyTitle"), T.Get("choose.emptyText")),
            _ => (string.Empty, string.Empty),
        };

        // False when nothing is chosen or the chosen SID is not in the list.
        var selectedAdmin = _accounts.FirstOrDefault(a => a.Sid == _selected)?.Administrator == true;
        _warning.Text = T.Get("choose.adminWarning");
        _warning.Visible = selectedAdmin;

        // A failed submission's note wins over a failed refresh.
        _note.Text = _submitErrorKey is { } key ? T.Get(key)
            : _refreshFailed ? T.Get("choose.refreshFailed") : string.Empty;

        // The SID of the account currently signed in; its row gets the "current" label.
        var current = Host.Backend.CurrentUserSid;
        // Updates each row in place.
        foreach (var row in Rows)
        {
            row.Selected = row.Sid == _selected;
            row.TypeText = row.Administrator
                ? T.Get("choose.administrator") : T.Get("choose.standard");
            row.CurrentText = row.Sid == current ? T.Get("choose.current") : null;
            row.Invalidate();
        }
        _dialog.Bind();
    }

    public override void DoLayout()
    {
        // Zero width means the screen is not sized yet, so layout is skipped.
        if (Width == 0) return;
        var x = Pad;
        var w = ContentWidth;
        var y = Pad;

        y = PlaceText(_title, y, x, w) + S(4);
        y = PlaceText(_text, y, x, w) + S(16);

        // Footer from the bottom up: link, buttons and the submission note.
        var later = _later.Preferred();
        _later.SetBounds((Width - later.Width) / 2, Height - Pad - later.Height, later.Width, later.Height);

        var bottom = Height - Pad - later.Height - S(12);
        var refresh = _refresh.Preferred();
        _refresh.SetBounds(x, bottom - S(44), refresh.Width, S(44));
        // Connect takes at most 250 scaled px, and never more than the room left beside Refresh.
        var connectWidth = Math.Min(S(250), w - refresh.Width - S(12));
        _connect.SetBounds(x + w - connectWidth, bottom - S(44), connectWidth, S(44));
        // bottom now sits above the button row and its gap; everything else stacks upward from
        // here.
        bottom -= S(44) + S(12);

        // A note that measures zero height is hidden and takes no room.
        var noteHeight = _note.HeightFor(w);
        _note.Visible = noteHeight > 0;
        if (noteHeight > 0)
        {
            _note.SetBounds(x, bottom - noteHeight, w, noteHeight);
            bottom -= noteHeight + S(8);
        }

        // The help link and the warning only take room when the state calls for them; otherwise the
        // list runs down to the footer.
        var howToHeight = _howTo.Preferred().Height;
        _howTo.Visible = _load == Load.Ready;
        if (_howTo.Visible)
        {
            _howTo.SetBounds(x, bottom - howToHeight, _howTo.Preferred().Width, howToHeight);
            bottom -= howToHeight + S(12);
        }
        // _warning.Visible is set in Bind, so Bind must run before this.
        if (_warning.Visible)
        {
            var warnHeight = _warning.HeightFor(w);
            _warning.SetBounds(x, bottom - warnHeight, w, warnHeight);
            bottom -= warnHeight + S(12);
        }

        // Whatever height is left goes to the list, and it is never negative on a short window.
        var listBottom = Math.Max(0, bottom - y);
        var hasGrid = _load == Load.Ready && _accounts.Count > 0;
        _list.Visible = hasGrid;
        _list.SetBounds(x, y, w, listBottom);
        // Narrower rows when they do not fit, making room for the scroll bar.
        var totalHeight = Rows.Count * S(44)
            + Math.Max(0, Rows.Count - 1) * S(6);
        // For example, five rows need 5×44 + 4×6 = 244 scaled px. Taller than the list means a
        // scroll bar, so rows narrow by its width plus 4.
        var rowWidth = totalHeight > listBottom
            ? w - SystemInformation.VerticalScrollBarWidth - S(4) : w;
        var ry = 0;
        foreach (var row in Rows)
        {
            // Rows are placed by hand inside the scrolling panel, so each is offset by the current
            // scroll position.
            row.SetBounds(0, ry - _list.VerticalScroll.Value, rowWidth, S(44));
            ry += S(44) + S(6);
        }

        // State (loading or empty): title and text at the top of the list area.
        var mid = y;
        // The list is hidden whenever these texts have content (loading, or ready and empty), so
        // the two never overlap.
        mid = PlaceText(_stateTitle, mid, x, w);
        PlaceText(_stateText, mid + S(4), x, w);

        // The dialog is always sized to the whole screen, whether open or not.
        _dialog.SetBounds(0, 0, Width, Height);
        // The layout above may have re-shown the note, link and list, so they are hidden again
        // while the dialog is open.
        if (_dialog.Visible)
        {
            // The dialog covers the whole screen: nothing of the screen behind may show.
            foreach (Control child in Controls)
                if (child != _dialog) child.Visible = false;
            _dialog.DoLayout();
        }
    }

    private enum Load { Loading, Ready, Failed }

    private void RebuildRows()
    {
        // Layout is suspended so adding many rows does not relayout after each one.
        _list.SuspendLayout();
        // ToList copies the collection first, because removing from it while enumerating would
        // fail.
        foreach (var old in _list.Controls.Cast<Control>().ToList())
        {
            _list.Controls.Remove(old);
            // Removed rows are disposed; removing them alone would leave their handles alive.
            old.Dispose();
        }
        foreach (var account in _accounts)
        {
            var row = new AccountRow
            {
                Sid = account.Sid,
                AccountName = account.Name,
                Administrator = account.Administrator,
                BackColor = Theme.Bg,
            };
            // Each row's handler captures its own account's SID.
            row.Click += (_, _) => Select(account.Sid);
            _list.Controls.Add(row);
        }
        _list.ResumeLayout();
    }

    private void BindAndLayout()
    {
        // An awaited request can finish after the screen is disposed; then nothing is touched.
        if (IsDisposed) return;
        Bind();
        DoLayout();
        Invalidate(invalidateChildren: true);
    }
}

/// An overlay that confirms leaving the account choice for later. Covers the whole
/// window with a dimmed background and a centred card.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class FinishLaterDialog : Control
{
    private readonly IScreenHost _host;
    private readonly TextBlock _title = new() { Weight = Weight.Bold, Px = 18f, Color = Theme.Text, BackColor = Theme.Surface };
    private readonly TextBlock _text = new() { Weight = Weight.Regular, Px = 13f, Color = Theme.TextMuted, BackColor = Theme.Surface };
    private readonly SecondaryButton _keep = new() { BackColor = Theme.Surface };
    private readonly PrimaryButton _finish = new() { BackColor = Theme.Surface };
    private Bitmap? _backdrop;
    private Rectangle _card;

    public FinishLaterDialog(IScreenHost host)
    {
        _host = host;
        // User painting with double buffering keeps the backdrop and tint from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer, true);
        _keep.Click += (_, _) => Close();
        // Closes first, so the screen is restored before the host moves on.
        _finish.Click += (_, _) => { Close(); _host.FinishAccountChoiceLater(); };
        Controls.AddRange(new Control[] { _title, _text, _keep, _finish });
    }

    public SecondaryButton Keep => _keep;
    public PrimaryButton Finish => _finish;

    /// <summary>
    /// Hides Control.DeviceDpi so scaling goes through Theme's reading of this control's DPI.
    /// </summary>
    private new int DeviceDpi => Theme.DpiOf(this);

    private int S(int px) => Theme.S(px, DeviceDpi);

    /// Takes a picture of the screen behind to serve as the dimmed background while the dialog
    /// is open.
    public void Open(Control behind)
    {
        _backdrop?.Dispose();
        // At least 1×1, because Bitmap rejects a zero width or height.
        _backdrop = new Bitmap(Math.Max(1, behind.Width), Math.Max(1, behind.Height));
        // Hidden before the capture so the dialog is not drawn into its own backdrop.
        Visible = false;
        behind.DrawToBitmap(_backdrop, new Rectangle(0, 0, behind.Width, behind.Height));
        Bind();
        // Texts are bound before showing, so the first paint has them.
        Visible = true;
        BringToFront();
        // Focus starts on Keep, the choice that leaves everything as it is.
        _keep.Focus();
    }

    public event Action? Closed;

    public void Close()
    {
        Visible = false;
        // The snapshot is only needed while open; Open takes a fresh one each time.
        _backdrop?.Dispose();
        _backdrop = null;
        // Raised after hiding, so the handler sees the dialog closed when it restores the screen.
        Closed?.Invoke();
    }

    public void Bind()
    {
        var child = _host.Backend.State?.ChildName ?? string.Empty;
        _title.Text = _host.Strings.Get("later.title");
        _text.Text = _host.Strings.Get("later.text", child);
        _keep.Text = _host.Strings.Get("later.keep");
        _finish.Text = _host.Strings.Get("later.finish");
    }

    public void DoLayout()
    {
        var pad = S(20);
        // The card is at most 400 scaled px wide and keeps a 24 px margin each side on narrow
        // windows.
        var cardW = Math.Min(S(400), Width - S(24) * 2);
        var w = cardW - pad * 2;
        var titleH = _title.HeightFor(w);
        var textH = _text.HeightFor(w);
        // For example, pad 20, title 24 and text 36 give 20+24+4+36+16+44+20 = 164 scaled px.
        var cardH = pad + titleH + S(4) + textH + S(16) + S(44) + pad;
        _card = new Rectangle((Width - cardW) / 2, (Height - cardH) / 2, cardW, cardH);

        var y = _card.Y + pad;
        _title.SetBounds(_card.X + pad, y, w, titleH); y += titleH + S(4);
        _text.SetBounds(_card.X + pad, y, w, textH); y += textH + S(16);
        var finishW = S(150);
        var keepW = _keep.Preferred().Width;
        _finish.SetBounds(_card.Right - pad - finishW, y, finishW, S(44));
        // Keep sits left of Finish with a 12 px gap, both right-aligned in the card.
        _keep.SetBounds(_finish.Left - S(12) - keepW, y, keepW, S(44));
        Invalidate();
    }

    /// <summary>
    /// Layout reruns on every resize so the card stays centred.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent) { base.OnLayout(levent); DoLayout(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Without a snapshot, the theme background is painted instead.
        if (_backdrop is not null) g.DrawImageUnscaled(_backdrop, 0, 0);
        else g.Clear(Theme.Bg);
        // Alpha 107 of 255, about 42%, dims everything behind the card.
        using (var tint = new SolidBrush(Color.FromArgb(107, Theme.Text)))
            g.FillRectangle(tint, ClientRectangle);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.FillRound(g, _card, S(16), Theme.Surface, Theme.Border, 1f);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _backdrop?.Dispose();
        base.Dispose(disposing);
    }
}
