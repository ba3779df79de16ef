/*
 * Draws two self-painted notes: a rounded warning box with an alert icon and wrapped text, and a
 * step note with an icon beside a bold title and a muted body. Each has a HeightFor that uses the
 * same fonts, offsets and wrapping as its Draw. This lets a parent size the note for a width
 * before it paints, so the two methods must change together.
 */
using System.Drawing;
using System.Runtime.Versioning;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

[SupportedOSPlatform("windows")]
internal sealed class WarningNote : UiControl
{
    private const float Px = 12;

    /// <summary>
    /// Left padding, then the icon width, then a gap before the text.
    /// </summary>
    private int TextLeft => S(12) + S(18) + S(10);

    public int HeightFor(int width)
    {
        var textWidth = width - TextLeft - S(12);
        var textHeight = Theme.Measure(Text, Theme.Font(Weight.Regular, Px, DeviceDpi),
            textWidth, TextFormatFlags.WordBreak).Height;
        // Padding above and below, with the height never less than the icon. For example, a text
        // height of 10 still gives S(12)*2 + S(18).
        return S(12) * 2 + Math.Max(S(18), textHeight);
    }

    protected override void Draw(Graphics g)
    {
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        Theme.FillRound(g, rect, S(12), Theme.WarnSurface, Color.FromArgb(120, Theme.Warn), 1);
        Icons.Draw(g, IconKind.Alert, new Rectangle(S(12), S(12), S(18), S(18)), Theme.Warn);
        Theme.DrawText(g, Text, Theme.Font(Weight.Regular, Px, DeviceDpi), Theme.Text,
            new Rectangle(TextLeft, S(12), Width - TextLeft - S(12), Height - S(24)),
            TextFormatFlags.WordBreak);
    }
}

[SupportedOSPlatform("windows")]
internal sealed class StepNote : UiControl
{
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;

    /// <summary>
    /// Icon width plus a gap. This note has no outer padding.
    /// </summary>
    private int TextLeft => S(16) + S(10);

    public int HeightFor(int width)
    {
        var textWidth = width - TextLeft;
        var title = Theme.Measure(Title, Theme.Font(Weight.Bold, 12, DeviceDpi),
            textWidth, TextFormatFlags.WordBreak).Height;
        var body = Theme.Measure(Body, Theme.Font(Weight.Regular, 13, DeviceDpi),
            textWidth, TextFormatFlags.WordBreak).Height;
        // Matches Draw, which places the body at titleHeight plus S(2).
        return title + S(2) + body;
    }

    protected override void Draw(Graphics g)
    {
        Icons.Draw(g, IconKind.AlertCircle, new Rectangle(0, S(1), S(16), S(16)), Theme.Warn);
        var textWidth = Width - TextLeft;
        var titleFont = Theme.Font(Weight.Bold, 12, DeviceDpi);
        var bodyFont = Theme.Font(Weight.Regular, 13, DeviceDpi);
        var titleHeight = Theme.Measure(Title, titleFont, textWidth,
            TextFormatFlags.WordBreak).Height;
        Theme.DrawText(g, Title, titleFont, Theme.Text,
            new Rectangle(TextLeft, 0, textWidth, titleHeight), TextFormatFlags.WordBreak);
        Theme.DrawText(g, Body, bodyFont, Theme.TextMuted,
            new Rectangle(TextLeft, titleHeight + S(2), textWidth, Height - titleHeight),
            TextFormatFlags.WordBreak);
    }
}
