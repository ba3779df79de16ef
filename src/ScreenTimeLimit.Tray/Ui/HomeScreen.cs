/*
 * Shows the linked child's day at a glance. Bind asks HomeView.Build to turn the backend state,
 * the host's strings and the host's clock into ready texts, and copies them onto the controls.
 * DoLayout then stacks those controls from top to bottom. Bind has to run before DoLayout, because
 * the layout reads the track's visibility, set from HasLimit, to decide whether the card grows to
 * hold the progress bar and the used/left line. DotText draws the status line under the name.
 */
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// <summary>A status sentence with a small colored dot before the text.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class DotText : UiControl
{
    public StatusTone Tone { get; set; }

    /// <summary>
    /// Width the line needs when it is not wrapped: the text at medium 12, plus S(12) for the dot
    /// and its gap, which matches the text offset in Draw.
    /// </summary>
    public int MeasureWidth()
    {
        var size = Theme.Measure(Text, Theme.Font(Weight.Medium, 12, DeviceDpi));
        return S(12) + size.Width;
    }

    /// <summary>
    /// The text is measured wrapped in the given width minus S(14), and the height never drops
    /// below S(18), so the dot always has room.
    /// </summary>
    public Size Preferred(int width)
    {
        var size = Theme.Measure(Text, Theme.Font(Weight.Medium, 12, DeviceDpi), width - S(14));
        return new Size(width, Math.Max(S(18), size.Height));
    }

    protected override void Draw(Graphics g)
    {
        var color = Theme.ToneColor(Tone);
        using var dot = new SolidBrush(color);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The S(6) dot is centered vertically. With a 20-pixel-high control and S(6) at 6, its top
        // is (20 - 6) / 2 = 7.
        g.FillEllipse(dot, 0, (Height - S(6)) / 2, S(6), S(6));
        Theme.DrawText(g, Text, Theme.Font(Weight.Medium, 12, DeviceDpi), color,
            new Rectangle(S(12), 0, Width - S(12), Height),
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class HomeScreen : ScreenView
{
    private readonly DotText _protection = new();
    private readonly Card _card = new();
    private readonly TextBlock _cardLabel;
    private readonly TextBlock _cardValue;
    private readonly ProgressTrack _track = new();
    private readonly TextBlock _usedLabel;
    private readonly TextBlock _left;
    private readonly RowList _rows = new();
    private readonly TextBlock _name;
    private readonly TextBlock _where;
    private readonly QuietLink _manage;
    private readonly QuietLink _diagnostics;
    /// <summary>
    /// The last HomeView built by Bind, exposed through View. It keeps its old value when Bind
    /// finds no state.
    /// </summary>
    private HomeView _view;

    public HomeScreen(IScreenHost host)
        : base(host)
    {
        _name = Txt(Weight.Bold, 22, Theme.Text);
        _name.Wrap = false;
        _where = Txt(Weight.Medium, 13, Theme.TextSubtle);
        _where.Wrap = false;
        _cardLabel = Txt(Weight.Medium, 13, Theme.TextMuted);
        _cardValue = Txt(Weight.Bold, 32, Theme.Text);
        _usedLabel = Txt(Weight.Regular, 12, Theme.TextSubtle);
        _left = Txt(Weight.SemiBold, 12, Theme.Text);

        // The time card is painted as one card, so its texts are drawn onto it.
        foreach (var text in new[] { _cardLabel, _cardValue, _usedLabel, _left })
            text.BackColor = Theme.Surface;
        _left.Wrap = false;

        // The manage link opens the portal address. The diagnostics link calls the host directly
        // and uses the subtler color.
        _manage = Link(() => host.OpenUrl(host.Links.PortalUrl));
        _diagnostics = Link(host.OpenDiagnostics, Theme.TextSubtle);

        // The card's texts and the track are children of the card, so DoLayout gives them
        // coordinates inside the card, not inside the screen.
        _card.Controls.AddRange([_cardLabel, _cardValue, _track, _usedLabel, _left]);
        Controls.AddRange([_name, _where, _protection, _card, _rows, _manage, _diagnostics]);
    }

    public override string Id => "home";

    public HomeView View => _view;

    public override void Bind()
    {
        var state = Host.Backend.State;
        // Without state, Bind does nothing, so the screen keeps whatever texts and view it had
        // before.
        if (state == null) return;
        var view = _view = HomeView.Build(T, state, Host.Now);

        // With no child name the heading falls back to this computer and the second text stays
        // empty, which DoLayout turns into a hidden control.
        _name.Text = view.ChildName ?? T.Get("home.thisComputer");
        _where.Text = view.ChildName == null ? string.Empty : T.Get("home.onThisComputer");
        _protection.Text = view.ProtectionText;
        _protection.Tone = StatusTone.Neutral;
        _cardLabel.Text = T.Get("home.timeSpent");
        _cardValue.Text = view.UsedText;
        // HasLimit shows or hides the track, the used label and the left text together. DoLayout
        // later reads only the track's visibility.
        _track.Visible = view.HasLimit;
        _track.Value = view.Progress;
        _usedLabel.Visible = view.HasLimit;
        _usedLabel.Text = T.Get("home.usedToday");
        _left.Visible = view.HasLimit;
        _left.Text = view.LeftText ?? string.Empty;

        // Three rows are set here and DoLayout sizes the list with HeightFor(3), so the two must
        // change together.
        _rows.Rows =
        [
            new InfoRow(T.Get("home.dailyLimit"), view.DailyLimitText),
            new InfoRow(T.Get("home.allowedHours"), view.AllowedHoursText),
            new InfoRow(T.Get("home.computerStatus"), view.DeviceStatusText, view.DeviceStatusTone)
        ];
        _manage.Text = T.Get("home.manage");
        _diagnostics.Text = T.Get("home.diagnostics");
    }

    public override void DoLayout()
    {
        var width = ContentWidth;
        var y = Pad;

        // The child's name and the text after it on one line, baseline-aligned.
        var nameWidth = _name.WidthOf() + S(2);
        var nameHeight = _name.HeightFor(width);
        _name.SetBounds(Pad, y, nameWidth, nameHeight);
        _where.Visible = _where.Text.Length > 0;
        var whereHeight = _where.HeightFor(width);
        // The subtitle's bottom sits S(3) above the name's bottom, so the smaller text lines up
        // roughly with the name's baseline. The S(2) slack and the S(6) gap keep the two apart,
        // and the width is clamped at 0 when the name fills the line.
        _where.SetBounds(Pad + nameWidth + S(6), y + nameHeight - whereHeight - S(3),
            Math.Max(0, width - nameWidth - S(6)), whereHeight);
        y += nameHeight + S(2);

        var protection = _protection.Preferred(width);
        _protection.SetBounds(Pad, y, width, protection.Height);
        y += protection.Height + S(14);

        // The "time spent" card.
        var hasLimit = _track.Visible;
        // The S(16) inset is applied inside the card rather than from Pad, because the card's
        // children are positioned relative to the card.
        var inner = width - 2 * S(16);
        var top = S(16);
        var labelHeight = _cardLabel.HeightFor(inner);
        var valueHeight = _cardValue.HeightFor(inner);
        var cy = top;
        _cardLabel.SetBounds(S(16), cy, inner, labelHeight);
        cy += labelHeight + S(6);
        _cardValue.SetBounds(S(16), cy, inner, valueHeight);
        cy += valueHeight;
        // Without a limit the card holds only the label and the value. For a 16-pixel label and a
        // 40-pixel value, with S(n) equal to n, cy ends at 16 + 16 + 6 + 40 + 16 = 94 and the card
        // is 96 high.
        if (hasLimit)
        {
            cy += S(10);
            _track.SetBounds(S(16), cy, inner, S(6));
            cy += S(6) + S(8);
            var usedHeight = _usedLabel.HeightFor(inner);
            // The left text keeps its natural width at the right edge. The used label takes what
            // remains minus an S(8) gap, clamped at 0.
            var leftWidth = _left.WidthOf() + S(2);
            _usedLabel.SetBounds(S(16), cy, Math.Max(0, inner - leftWidth - S(8)), usedHeight);
            _left.SetBounds(S(16) + inner - leftWidth, cy, leftWidth, usedHeight);
            cy += usedHeight;
        }

        cy += S(16);
        // The card is S(2) taller than its content, and the next block starts S(12) below it.
        _card.SetBounds(Pad, y, width, cy + S(2));
        y += cy + S(2) + S(12);

        // The detail rows.
        var rowsHeight = _rows.HeightFor(3);
        _rows.SetBounds(Pad, y, width, rowsHeight);
        y += rowsHeight + S(14);

        // Both links sit left-aligned on one row, with the diagnostics link S(16) after the manage
        // link.
        var manage = _manage.Preferred();
        var diagnostics = _diagnostics.Preferred();
        _manage.SetBounds(Pad, y, manage.Width, manage.Height);
        _diagnostics.SetBounds(Pad + manage.Width + S(16), y, diagnostics.Width, diagnostics.Height);
    }
}
