/*
 * Draws one selectable account as a rounded card with a radio-style dot, the account name above a
 * type line, and an optional pill badge after the type text. Hover and selection change the
 * border. Setting Selected repaints the row. Mouse clicks, Enter, Space and Press all raise Click
 * the same way, so one handler covers every way of choosing a row.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.Versioning;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

[SupportedOSPlatform("windows")]
internal sealed class AccountRow : UiControl
{
    /// <summary>
    /// Controls both the filled inner dot and the thicker accent border. It is changed through
    /// Selected so that a repaint follows.
    /// </summary>
    private bool _selected;
    /// <summary>
    /// Changed only by mouse enter and leave. It turns the border to the accent color but never
    /// fills the dot.
    /// </summary>
    private bool _hover;

    public AccountRow()
    {
        // Selectable plus TabStop let the row take keyboard focus, which the Enter/Space handling
        // and the focus ring below depend on.
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.Hand;
    }

    public string Sid { get; init; } = string.Empty;
    public string AccountName { get; init; } = string.Empty;
    public string TypeText { get; set; } = string.Empty;
    public string? CurrentText { get; set; }
    public bool Administrator { get; init; }
    /// <summary>
    /// The setter repaints even when the value is unchanged.
    /// </summary>
    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }

    /// <summary>
    /// Lets other code trigger the same Click handlers that a user click or key press would.
    /// </summary>
    public void Press() => OnClick(EventArgs.Empty);

    protected override void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var radius = S(12);
        // Inset by 1 and shrunk by 3 so that a 2-pixel selected border still fits inside the
        // client area.
        var rect = new Rectangle(1, 1, Width - 3, Height - 3);
        // The border is accent-colored when the row is selected or hovered, and 2 wide only when
        // it is selected.
        Theme.FillRound(g, rect, radius, Theme.Surface,
            _selected || _hover ? Theme.Accent : Theme.Border, _selected ? 2 : 1);

        var dot = S(16);
        var pad = S(12);
        var dotRect = new Rectangle(pad, (Height - dot) / 2, dot, dot);
        using (var ring = new Pen(_selected ? Theme.Accent : Theme.Border, 1.5f))
        {
            g.DrawEllipse(ring, dotRect);
        }

        if (_selected)
        {
            using var fill = new SolidBrush(Theme.Accent);
            // The inner fill is inset by S(4) on every side, so its diameter is dot minus S(8).
            g.FillEllipse(fill, pad + S(4), (Height - dot) / 2 + S(4), dot - S(8), dot - S(8));
        }

        var textLeft = pad + dot + S(12);
        var textWidth = Width - textLeft - S(12);
        var nameFont = Theme.Font(Weight.SemiBold, 13, DeviceDpi);
        var typeFont = Theme.Font(Weight.Regular, 11, DeviceDpi);
        var flags = TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
        // Line heights come from measuring "Ag" rather than the real text, so every row gets the
        // same layout whatever name it shows.
        var nameHeight = Theme.Measure("Ag", nameFont, 1000, TextFormatFlags.SingleLine).Height;
        var typeHeight = Theme.Measure("Ag", typeFont, 1000, TextFormatFlags.SingleLine).Height;
        var gap = S(2);
        // Centers the two-line block vertically. For example, Height 60, nameHeight 18, gap 2 and
        // typeHeight 15 give (60-18-2-15)/2 = 12.
        var top = (Height - nameHeight - gap - typeHeight) / 2;

        Theme.DrawText(g, AccountName, nameFont, Theme.Text,
            new Rectangle(textLeft, top, textWidth, nameHeight), flags);
        var typeTop = top + nameHeight + gap;
        // The type text uses its own measured width, not textWidth, so the badge can be placed
        // directly after it.
        var typeWidth = Theme.Measure(TypeText, typeFont, 100000, TextFormatFlags.SingleLine).Width;
        Theme.DrawText(g, TypeText, typeFont, Theme.TextSubtle,
            new Rectangle(textLeft, typeTop, typeWidth + S(2), typeHeight), TextFormatFlags.SingleLine);

        if (!string.IsNullOrEmpty(CurrentText))
        {
            var badgeFont = Theme.Font(Weight.Medium, 10, DeviceDpi);
            var badgeSize = Theme.Measure(CurrentText, badgeFont, 100000, TextFormatFlags.SingleLine);
            // The badge starts S(8) after the type text, is raised by S(1) and is S(2) taller than
            // the type line. A corner radius of half its height gives it round ends.
            var badge = new Rectangle(textLeft + typeWidth + S(8), typeTop - S(1),
                badgeSize.Width + S(12), typeHeight + S(2));
            Theme.FillRound(g, badge, badge.Height / 2, Theme.BgSubtle);
            Theme.DrawText(g, CurrentText, badgeFont, Theme.TextMuted, badge,
                TextFormatFlags.SingleLine | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        // The semi-transparent ring is drawn only when the row has focus and Windows reports that
        // focus cues should be shown.
        if (Focused && ShowFocusCues)
        {
            using var cue = new Pen(Color.FromArgb(110, Theme.Accent), S(2));
            using var path = Theme.RoundRect(new RectangleF(2, 2, Width - 5, Height - 5), radius);
            g.DrawPath(cue, path);
        }
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    /// <summary>
    /// Marking Enter and Space as input keys lets them reach OnKeyDown instead of being taken by
    /// the form's own key preprocessing.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Enter or Keys.Space || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode is Keys.Enter or Keys.Space)
        {
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }

        base.OnKeyDown(e);
    }
}
