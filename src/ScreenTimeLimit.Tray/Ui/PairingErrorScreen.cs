/*
 * Lays out the rejected-code screen as one centered column: a negative alert badge, a title and a
 * text, then a try-again button that asks the host for the pairing form and a link that opens the
 * portal for a new code. Bind sets only fixed strings, and DoLayout centers the column both ways.
 */
namespace ScreenTimeLimit.Tray.Ui;

/// <summary>
/// Shown when the entered code was rejected - wrong or expired. Offers to try again, or to get a
/// new code in the parent app.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class PairingErrorScreen : ScreenView
{
    private readonly IconBadge _badge = new() { Kind = IconKind.Alert, Tone = Core.StatusTone.Negative };
    private readonly TextBlock _title;
    private readonly TextBlock _text;
    private readonly PrimaryButton _tryAgain;
    private readonly QuietLink _newCode;

    public PairingErrorScreen(IScreenHost host)
        : base(host)
    {
        _title = Txt(Weight.Bold, 22, Theme.Text, center: true);
        _text = Txt(Weight.Regular, 14, Theme.TextMuted, center: true);
        _tryAgain = Primary(host.ShowPairingForm);
        _newCode = Link(() => host.OpenUrl(host.Links.PortalUrl));
        Controls.AddRange([_badge, _title, _text, _tryAgain, _newCode]);
    }

    public override string Id => "pairing-error";

    public override void Bind()
    {
        _title.Text = T.Get("pairing.error.title");
        _text.Text = T.Get("pairing.error.text");
        _tryAgain.Text = T.Get("pairing.error.tryAgain");
        _newCode.Text = T.Get("pairing.error.newCode");
    }

    public override void DoLayout()
    {
        var columnWidth = Math.Min(S(380), ContentWidth);
        var badge = S(80);
        var buttonWidth = Math.Min(S(320), ContentWidth);
        var titleHeight = _title.HeightFor(columnWidth);
        var textHeight = _text.HeightFor(columnWidth);
        var newCode = _newCode.Preferred();
        // Full column height, used to center it vertically. The link's preferred size is measured
        // first so that its row counts at its real height.
        var total = badge + S(20) + titleHeight + S(8) + textHeight + S(24) + S(44) + S(16) + newCode.Height;
        // Clamped at Pad, so a window shorter than the column shows the top and lets the bottom
        // overflow.
        var y = Math.Max(Pad, (Height - total) / 2);

        _badge.SetBounds((Width - badge) / 2, y, badge, badge);
        y += badge + S(20);
        _title.SetBounds((Width - columnWidth) / 2, y, columnWidth, titleHeight);
        y += titleHeight + S(8);
        _text.SetBounds((Width - columnWidth) / 2, y, columnWidth, textHeight);
        y += textHeight + S(24);
        _tryAgain.SetBounds((Width - buttonWidth) / 2, y, buttonWidth, S(44));
        y += S(44) + S(16);
        // The link keeps its preferred size and is centered on its own row.
        _newCode.SetBounds((Width - newCode.Width) / 2, y, newCode.Width, newCode.Height);
    }
}
