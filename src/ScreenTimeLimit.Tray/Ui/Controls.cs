/*
 * Owner-drawn WinForms controls for the tray window. Every control class here derives from
 * UiControl, which sends painting to an abstract Draw and turns 96-dpi pixel sizes into device
 * pixels through S. A screen first measures a control with Preferred, HeightFor or WidthOf, then
 * places it with SetBounds; after that the control paints itself within its client rectangle. The
 * buttons, the link and the check row make themselves selectable tab stops and show a hand cursor.
 * All but the check row also track hover to restyle themselves and treat Enter as a click, and the
 * buttons treat Space as a click too. Colours, fonts, rounded shapes and text measuring all come
 * from Theme.
 */
using System.Drawing.Drawing2D;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// Secondary button — a thin border on the surface. While busy, it shows a spinning arc
/// beside the text.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SecondaryButton : UiControl
{
    /// <summary>
    /// A WinForms timer, so each tick runs on the UI thread. It ticks every 80 ms while Busy, and
    /// each tick turns the arc 30 degrees, so one full turn takes 12 ticks, about 0.96 s.
    /// </summary>
    private readonly System.Windows.Forms.Timer _spin = new() { Interval = 80 };
    private float _angle;
    private bool _hover, _busy;

    public SecondaryButton()
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
        _spin.Tick += (_, _) => { _angle = (_angle + 30) % 360; Invalidate(); };
    }

    /// <summary>
    /// Setting Busy starts or stops the timer. The angle is not reset, so the arc picks up where it
    /// stopped. Preferred grows by the spinner's room while busy, so the owner has to lay the
    /// button out again after changing Busy.
    /// </summary>
    public bool Busy
    {
        get => _busy;
        set { _busy = value; _spin.Enabled = value; Invalidate(); }
    }

    /// <summary>
    /// Raises Click directly, the same path that Enter and Space take in OnKeyDown.
    /// </summary>
    public void Press() => OnClick(EventArgs.Empty);

    /// <summary>
    /// The width is the single-line label width at 13 semibold, plus 16 px of padding on each side,
    /// plus 20 px for the spinner while busy. The height is always 44. For example, an 80 px label
    /// while busy gives 80 + 32 + 20 = 132.
    /// </summary>
    public Size Preferred()
    {
        var labelW = Theme.Measure(Text, Theme.Font(Weight.SemiBold, 13f, DeviceDpi), 100000, TextFormatFlags.SingleLine).Width;
        var spinner = _busy ? S(20) : 0;
        return new Size(labelW + S(32) + spinner, S(44));
    }

    /// <summary>
    /// The spinner (14 px), its 6 px gap and the label are centred as one group. The arc spans 270
    /// degrees from _angle, so the missing quarter rotates as the angle moves.
    /// </summary>
    protected override void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Width - 1 and Height - 1 keep the 1.5 px border stroke inside the client area. The hover
        // fill is shown only when the button is enabled.
        Theme.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), S(14),
            _hover && Enabled ? Theme.BgSubtle : Theme.Surface, Theme.Border, 1.5f);
        var color = Enabled ? Theme.Accent : Theme.TextSubtle;
        var font = Theme.Font(Weight.SemiBold, 13f, DeviceDpi);
        var labelW = Theme.Measure(Text, font, 100000, TextFormatFlags.SingleLine).Width;
        var spinner = _busy ? S(14) + S(6) : 0;
        var totalW = labelW + spinner;
        var x = (Width - totalW) / 2;
        if (_busy)
        {
            using var pen = new Pen(color, S(2)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            g.DrawArc(pen, x, (Height - S(14)) / 2, S(14), S(14), _angle, 270);
        }
        Theme.DrawText(g, Text, font, color,
            new Rectangle(x + spinner, 0, labelW + S(2), Height),
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        // The focus ring is drawn only when the button has focus and focus cues are shown, which
        // is typically during keyboard navigation.
        if (Focused && ShowFocusCues)
        {
            using var focus = new Pen(Color.FromArgb(110, Theme.Accent), S(2));
            using var path = Theme.RoundRect(new RectangleF(1, 1, Width - 3, Height - 3), S(14));
            g.DrawPath(focus, path);
        }
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    /// <summary>
    /// Returning true for Enter and Space marks them as input keys, so they reach OnKeyDown instead
    /// of being handled by the form as dialog keys.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Enter or Keys.Space
               || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }
    /// <summary>
    /// The spin timer belongs to this button and is disposed with it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing) _spin.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// The owner-drawn base of every control in the window: it paints through <see cref="Draw"/>
/// and sizes itself in 96-dpi pixels through <see cref="S"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal abstract class UiControl : Control
{
    /// <summary>
    /// Painting happens only in OnPaint and is double buffered. ResizeRedraw repaints the whole
    /// control on every size change, which the centred and right-aligned drawing needs.
    /// SupportsTransparentBackColor allows a transparent BackColor.
    /// </summary>
    protected UiControl()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
    }

    /// <summary>Hides <c>Control.DeviceDpi</c>, which Mono lacks.</summary>
    public new int DeviceDpi => Theme.DpiOf(this);

    /// <summary>
    /// Converts a size given in 96-dpi pixels into device pixels using this control's current DPI.
    /// </summary>
    protected int S(int px) => Theme.S(px, DeviceDpi);

    protected abstract void Draw(Graphics g);

    protected override void OnPaint(PaintEventArgs e) => Draw(e.Graphics);

    /// <summary>
    /// Draw reads Text, so any change to the text forces a repaint.
    /// </summary>
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }
}

/// A plain text, wrapped to its width unless told otherwise.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class TextBlock : UiControl
{
    public Weight Weight { get; set; } = Weight.Regular;
    public float Px { get; set; } = 13;
    public Color Color { get; set; } = Theme.Text;
    public bool Center { get; set; }
    public bool Wrap { get; set; } = true;

    private Font TextFont => Theme.Font(Weight, Px, DeviceDpi);

    /// <summary>
    /// Wrap picks WordBreak over SingleLine, and Center adds horizontal centring. Draw and
    /// HeightFor share these flags.
    /// </summary>
    private TextFormatFlags Flags =>
        (Wrap ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine)
        | (Center ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Left);

    /// <summary>
    /// Measures the text on one line, using 100000 as an effectively unbounded width.
    /// </summary>
    public int WidthOf() => Theme.Measure(Text, TextFont, 100_000, TextFormatFlags.SingleLine).Width;

    /// <summary>
    /// Wraps at the given width only when Wrap is on. Otherwise it measures at 100000, so the
    /// result is the height of one unwrapped line.
    /// </summary>
    public int HeightFor(int width) => Theme.Measure(Text, TextFont, Wrap ? width : 100_000, Flags).Height;

    protected override void Draw(Graphics g) => Theme.DrawText(g, Text, TextFont, Color, ClientRectangle, Flags);
}

/// A link drawn as coloured text; underlined while the pointer is over it.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class QuietLink : UiControl
{
    private bool _hover;

    public QuietLink()
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    public Color LinkColor { get; set; } = Theme.Accent;

    private Font LinkFont => Theme.Font(Weight.Medium, 13, DeviceDpi);

    /// <summary>
    /// The width is the text width plus 2 px of slack. The height is the text height plus 6 px, but
    /// never less than 24 px.
    /// </summary>
    public Size Preferred()
    {
        var size = Theme.Measure(Text, LinkFont, 100_000, TextFormatFlags.SingleLine);
        return new Size(size.Width + S(2), Math.Max(S(24), size.Height + S(6)));
    }

    public void Press() => OnClick(EventArgs.Empty);

    /// <summary>
    /// While hovered, an underlined copy of the font is built and then disposed by the using. When
    /// not hovered, the value is null, the using does nothing, and the shared LinkFont is drawn
    /// undisposed.
    /// </summary>
    protected override void Draw(Graphics g)
    {
        using var font = _hover ? new Font(LinkFont, LinkFont.Style | FontStyle.Underline) : null;
        Theme.DrawText(g, Text, font ?? LinkFont, LinkColor, ClientRectangle,
            TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Only Enter activates the link. Space is left to the base handling.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Enter || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter) Press();
        base.OnKeyDown(e);
    }
}

/// The one filled button a screen has.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class PrimaryButton : UiControl
{
    private bool _hover;

    public PrimaryButton()
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// A disabled button ignores Press, and OnKeyDown goes through Press, so Enter and Space do
    /// nothing while disabled.
    /// </summary>
    public void Press()
    {
        if (Enabled) OnClick(EventArgs.Empty);
    }

    protected override void Draw(Graphics g)
    {
        // The fill is the border colour when disabled, a slightly darkened accent on hover, and
        // the plain accent otherwise.
        var fill = !Enabled ? Theme.Border : _hover ? ControlPaint.Dark(Theme.Accent, 0.05f) : Theme.Accent;
        Theme.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), S(14), fill);
        Theme.DrawText(g, Text, Theme.Font(Weight.SemiBold, 14, DeviceDpi), Enabled ? Color.White : Theme.TextSubtle,
            ClientRectangle, TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space) Press();
        base.OnKeyDown(e);
    }
}

/// A white rounded surface that other controls sit on.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class Card : UiControl
{
    protected override void Draw(Graphics g)
    {
        // Clearing with the parent's colour makes the corners outside the rounded shape blend into
        // what lies behind.
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        Theme.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), S(16), Theme.Surface, Theme.Border);
    }
}

/// The share of today's allowance already used, 0 to 1.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class ProgressTrack : UiControl
{
    private double _value;

    public double Value
    {
        get => _value;
        // Values are clamped to 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
        set { _value = Math.Max(0, Math.Min(1, value)); Invalidate(); }
    }

    protected override void Draw(Graphics g)
    {
        g.Clear(BackColor);
        Theme.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), Height / 2, Theme.BgSubtle);
        // The filled length is (Width - 1) × value, rounded, and the bar is at least Height wide
        // so its rounded ends make a full pill. For example, with Width 201, Height 8 and value
        // 0.02, round(200 × 0.02) = 4, which is drawn 8 px wide. A value of 0 draws no bar.
        var filled = (int)Math.Round((Width - 1) * _value);
        if (filled > 0) Theme.FillRound(g, new Rectangle(0, 0, Math.Max(Height, filled), Height - 1), Height / 2, Theme.Accent);
    }
}

/// One label and its value; a tone colours the value.
internal sealed record InfoRow(string Label, string Value, StatusTone? Tone = null);

/// Label/value rows on one surface, with a divider between them.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class RowList : UiControl
{
    /// <summary>
    /// The list is replaced as a whole through Rows, and the setter repaints.
    /// </summary>
    private IReadOnlyList<InfoRow> _rows = [];

    public IReadOnlyList<InfoRow> Rows
    {
        get => _rows;
        set { _rows = value; Invalidate(); }
    }

    /// <summary>A coloured dot before each value.</summary>
    public bool Dots { get; set; }

    private int RowHeight => S(36);

    /// <summary>
    /// Each row is 36 px, plus 2 px for the top and bottom border. For example, 3 rows give 3 × 36
    /// + 2 = 110.
    /// </summary>
    public int HeightFor(int rows) => rows * RowHeight + S(2);

    protected override void Draw(Graphics g)
    {
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        Theme.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), S(12), Theme.Surface, Theme.Border);
        var label = Theme.Font(Weight.Medium, 13, DeviceDpi);
        var value = Theme.Font(Weight.SemiBold, 13, DeviceDpi);
        using var divider = new Pen(Theme.Border);
        for (var i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            var top = S(1) + i * RowHeight;
            // A divider is drawn above every row but the first, inset 16 px on both sides.
            if (i > 0) g.DrawLine(divider, S(16), top, Width - S(16), top);
            var line = new Rectangle(S(16), top, Width - S(32), RowHeight);
            Theme.DrawText(g, row.Label, label, Theme.TextMuted, line, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            var color = row.Tone is { } tone ? Theme.ToneColor(tone) : Theme.Text;
            // The value is right-aligned in the same line rectangle as the left-aligned label, and
            // is cut with an ellipsis when too long.
            Theme.DrawText(g, row.Value, value, color, line,
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.EndEllipsis);
            // The 8 px dot is drawn only when Dots is on and the row has a tone. It sits 14 px
            // left of the value's measured left edge and is centred vertically in the row.
            if (Dots && row.Tone is not null)
            {
                var x = line.Right - Theme.Measure(row.Value, value, 100_000, TextFormatFlags.SingleLine).Width - S(14);
                using var dot = new SolidBrush(color);
                g.FillEllipse(dot, x, top + (RowHeight - S(8)) / 2, S(8), S(8));
            }
        }
    }
}

/// A small rounded label in the colour of its tone.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class StatusPill : UiControl
{
    public StatusTone Tone { get; set; } = StatusTone.Neutral;

    private Font PillFont => Theme.Font(Weight.SemiBold, 12, DeviceDpi);

    /// <summary>
    /// The width is the text width plus 12 px on each side, and the height is always 26.
    /// </summary>
    public Size Preferred() =>
        new(Theme.Measure(Text, PillFont, 100_000, TextFormatFlags.SingleLine).Width + S(24), S(26));

    protected override void Draw(Graphics g)
    {
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        var color = Theme.ToneColor(Tone);
        // The fill uses the tone colour at alpha 28 and the border at alpha 90. The corner radius
        // of Height / 2 gives fully round ends.
        Theme.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), Height / 2, Color.FromArgb(28, color), Color.FromArgb(90, color));
        Theme.DrawText(g, Text, PillFont, color, ClientRectangle,
            TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}

/// A large icon on a tinted disc.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class IconBadge : UiControl
{
    public IconKind Kind { get; set; } = IconKind.Shield;
    public StatusTone Tone { get; set; } = StatusTone.Neutral;

    protected override void Draw(Graphics g)
    {
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        // A neutral tone takes the accent colour instead of ToneColor(Neutral).
        var color = Tone == StatusTone.Neutral ? Theme.Accent : Theme.ToneColor(Tone);
        using (var disc = new SolidBrush(Color.FromArgb(30, color)))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(disc, 0, 0, Width - 1, Height - 1);
        }
        // The icon is half the badge width, centred in both directions.
        var icon = Width / 2;
        Icons.Draw(g, Kind, new Rectangle((Width - icon) / 2, (Height - icon) / 2, icon, icon), color);
    }
}

/// The summary at the top of Diagnostics: a problem, or all clear.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class Banner : UiControl
{
    public bool Problem { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// The text starts after a 12 px margin, the 20 px icon and a 12 px gap, which is 44 px at 96
    /// dpi.
    /// </summary>
    private int TextLeft => S(12) + S(20) + S(12);

    /// <summary>
    /// The height is 12 px at the top, the wrapped title, a 4 px gap, the wrapped body and 12 px at
    /// the bottom. Both texts wrap at width - 44 - 12, which is the same width Draw uses.
    /// </summary>
    public int HeightFor(int width)
    {
        var textWidth = width - TextLeft - S(12);
        return S(12) * 2 + Theme.Measure(Title, Theme.Font(Weight.Bold, 15, DeviceDpi), textWidth).Height + S(4)
            + Theme.Measure(Body, Theme.Font(Weight.Regular, 13, DeviceDpi), textWidth).Height;
    }

    protected override void Draw(Graphics g)
    {
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        var tone = Theme.ToneColor(Problem ? StatusTone.Warning : StatusTone.Positive);
        Theme.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), S(12), Problem ? Theme.WarnSurface : Theme.Surface, Color.FromArgb(120, tone));
        Icons.Draw(g, Problem ? IconKind.Alert : IconKind.Check, new Rectangle(S(12), S(12), S(20), S(20)), tone);
        var textWidth = Width - TextLeft - S(12);
        var titleFont = Theme.Font(Weight.Bold, 15, DeviceDpi);
        var titleHeight = Theme.Measure(Title, titleFont, textWidth).Height;
        Theme.DrawText(g, Title, titleFont, Theme.Text, new Rectangle(TextLeft, S(12), textWidth, titleHeight), TextFormatFlags.WordBreak);
        Theme.DrawText(g, Body, Theme.Font(Weight.Regular, 13, DeviceDpi), Theme.TextMuted,
            new Rectangle(TextLeft, S(12) + titleHeight + S(4), textWidth, Height - titleHeight - S(28)), TextFormatFlags.WordBreak);
    }
}

/// A check box with a line of explanation under its label; a click toggles it.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class CheckRow : UiControl
{
    private bool _checked;

    public CheckRow()
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    public bool Checked
    {
        get => _checked;
        set { _checked = value; Invalidate(); }
    }

    public string Hint { get; set; } = string.Empty;

    /// <summary>
    /// The label and hint start after the 18 px box and a 10 px gap.
    /// </summary>
    private int TextLeft => S(18) + S(10);

    public int HeightFor(int width) =>
        Theme.Measure(Text, Theme.Font(Weight.Medium, 13, DeviceDpi), width - TextLeft).Height + S(2)
        + Theme.Measure(Hint, Theme.Font(Weight.Regular, 12, DeviceDpi), width - TextLeft).Height;

    /// <summary>
    /// The state toggles before the base raises Click, so Click handlers already see the new
    /// Checked value.
    /// </summary>
    protected override void OnClick(EventArgs e)
    {
        Checked = !Checked;
        base.OnClick(e);
    }

    protected override void Draw(Graphics g)
    {
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        // The 18 px box sits 1 px down. When checked, it is filled with the accent and shows a
        // white check.
        var box = new Rectangle(0, S(1), S(18), S(18));
        Theme.FillRound(g, box, S(4), _checked ? Theme.Accent : Theme.Surface, _checked ? Theme.Accent : Theme.Border, 1.5f);
        if (_checked) Icons.Draw(g, IconKind.Check, box, Color.White);
        var labelFont = Theme.Font(Weight.Medium, 13, DeviceDpi);
        var labelHeight = Theme.Measure(Text, labelFont, Width - TextLeft).Height;
        Theme.DrawText(g, Text, labelFont, Theme.Text, new Rectangle(TextLeft, 0, Width - TextLeft, labelHeight), TextFormatFlags.WordBreak);
        Theme.DrawText(g, Hint, Theme.Font(Weight.Regular, 12, DeviceDpi), Theme.TextSubtle,
            new Rectangle(TextLeft, labelHeight + S(2), Width - TextLeft, Height - labelHeight), TextFormatFlags.WordBreak);
    }
}
