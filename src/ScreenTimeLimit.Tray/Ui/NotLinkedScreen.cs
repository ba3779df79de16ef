/*
 * Shows the screen for a computer that is not linked yet, as one centered column: a neutral pill,
 * an icon badge, a title, a text, a button that starts pairing, and help and support links. Bind
 * sets only fixed strings, and DoLayout centers the column both ways.
 */
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class NotLinkedScreen : ScreenView
{
    private readonly StatusPill _pill = new() { Tone = StatusTone.Neutral };
    private readonly IconBadge _badge = new();
    private readonly TextBlock _title;
    private readonly TextBlock _text;
    private readonly PrimaryButton _action;
    private readonly QuietLink _help;
    private readonly QuietLink _support;

    public NotLinkedScreen(IScreenHost host)
        : base(host)
    {
        _title = Txt(Weight.Bold, 22, Theme.Text, center: true);
        _text = Txt(Weight.Regular, 14, Theme.TextMuted, center: true);
        _action = Primary(host.StartPairing);
        _help = Link(() => host.OpenUrl(host.Links.HelpUrl));
        _support = Link(() => host.ContactSupport(false));
        Controls.AddRange([_pill, _badge, _title, _text, _action, _help, _support]);
    }

    public override string Id => "not-linked";

    public override void Bind()
    {
        _pill.Text = T.Get("unlinked.badge");
        _title.Text = T.Get("unlinked.title");
        _text.Text = T.Get("unlinked.text");
        _action.Text = T.Get("unlinked.action");
        _help.Text = T.Get("action.help");
        _support.Text = T.Get("action.contactSupport");
    }

    public override void DoLayout()
    {
        // Title and text wrap in a column of at most S(380), and the button is at most S(320).
        // Both shrink to the content width in narrow windows.
        var columnWidth = Math.Min(S(380), ContentWidth);
        var pillSize = _pill.Preferred();
        var badge = S(80);
        var buttonWidth = Math.Min(S(320), ContentWidth);
        var titleHeight = _title.HeightFor(columnWidth);
        var textHeight = _text.HeightFor(columnWidth);

        // Sum of every element and gap, used to center the column. The last S(20) stands in for
        // the link row, whose real height PlaceLinks takes from the links.
        var blockHeight = pillSize.Height + S(20) + badge + S(20) + titleHeight + S(8) + textHeight + S(20) + S(44) + S(28) + S(20);
        // When the column is taller than the screen, it starts at Pad rather than above the top,
        // and its lower part runs past the bottom.
        var y = Math.Max(Pad, (Height - blockHeight) / 2);

        _pill.SetBounds((Width - pillSize.Width) / 2, y, pillSize.Width, pillSize.Height);
        y += pillSize.Height + S(20);
        _badge.SetBounds((Width - badge) / 2, y, badge, badge);
        y += badge + S(20);
        _title.SetBounds((Width - columnWidth) / 2, y, columnWidth, titleHeight);
        y += titleHeight + S(8);
        _text.SetBounds((Width - columnWidth) / 2, y, columnWidth, textHeight);
        y += textHeight + S(20);
        _action.SetBounds((Width - buttonWidth) / 2, y, buttonWidth, S(44));
        y += S(44) + S(28);
        // PlaceLinks centers help and support on one row with an S(16) gap.
        PlaceLinks(y, _help, _support);
    }
}
