/*
 * Takes the pairing code and sends it to the backend. SubmitAsync runs from the button or from the
 * field's Submit event and first checks that the code is complete. It then sets a busy flag, which
 * Bind turns into a disabled button with a linking label, and awaits ConnectAsync with the
 * normalized code. A too-many-attempts or network failure keeps the user here, with a message and
 * an invalid-looking field. Any other failure hands over to the pairing error screen. OnShown
 * clears all of this each time the screen appears.
 */
using System.Windows.Forms;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class PairingScreen : ScreenView
{
    private readonly CodeField _field = new();
    private readonly TextBlock _title;
    private readonly TextBlock _text;
    private readonly TextBlock _message;
    private readonly PrimaryButton _action;
    private readonly TextBlock _whereTitle;
    private readonly TextBlock _whereText;
    private readonly QuietLink _portal;
    private readonly QuietLink _back;
    /// <summary>
    /// True while a connect call is running. It stops a second submit and keeps typing from
    /// clearing the message.
    /// </summary>
    private bool _busy;

    public PairingScreen(IScreenHost host)
        : base(host)
    {
        _title = Txt(Weight.Bold, 22, Theme.Text);
        _text = Txt(Weight.Regular, 13, Theme.TextMuted);
        _message = Txt(Weight.Medium, 13, Theme.Blocked);
        _action = Primary(() => _ = SubmitAsync());
        _whereTitle = Txt(Weight.Medium, 12, Theme.TextSubtle);
        _whereText = Txt(Weight.Regular, 12, Theme.TextSubtle);
        _portal = Link(() => host.OpenUrl(host.Links.PortalUrl));
        _back = Link(host.CancelPairing, Theme.TextSubtle);

        _field.Submit += () => _ = SubmitAsync();
        _field.TextChangedByUser += () =>
        {
            // Typing clears a shown error only when no submit is running. It re-runs the layout
            // because the message's height moves everything below it.
            if (_message.Text.Length > 0 && !_busy)
            {
                _message.Text = string.Empty;
                _field.InvalidLook = false;
                DoLayout();
            }
        };

        Controls.AddRange([_title, _text, _field, _message, _action, _whereTitle, _whereText, _portal, _back]);
    }

    public override string Id => "pairing";

    public string CodeText
    {
        get => _field.Code;
        set => _field.Code = value;
    }

    public override void Bind()
    {
        _title.Text = T.Get("pairing.title");
        _text.Text = T.Get("pairing.text");
        _field.Placeholder = T.Get("pairing.placeholder");
        _action.Text = _busy ? T.Get("pairing.linking") : T.Get("pairing.action");
        _action.Enabled = !_busy;
        _whereTitle.Text = T.Get("pairing.where");
        _whereText.Text = T.Get("pairing.whereText");
        _portal.Text = T.Get("action.openParentApp");
        _back.Text = T.Get("pairing.back");
        // The back link appears only when the backend state marks the registration as revoked. A
        // null state hides it.
        _back.Visible = Host.Backend.State?.RegistrationRevoked == true;
    }

    public override void OnShown()
    {
        _message.Text = string.Empty;
        _field.InvalidLook = false;
        _field.Code = string.Empty;
        _busy = false;
        Bind();
        DoLayout();
        _field.Focus();
    }

    public async Task SubmitAsync()
    {
        // Clicks and Enter presses while a connect call is pending end here, so only one call runs
        // at a time.
        if (_busy) return;
        if (!_field.IsComplete)
        {
            Fail(T.Get("connect.needFull"));
            return;
        }

        _busy = true;
        _message.Text = string.Empty;
        Bind();
        DoLayout();

        var result = await Host.Backend.ConnectAsync(_field.Normalized);
        // The flag is cleared before the result is handled, so the Bind inside Fail re-enables the
        // button and restores its label.
        _busy = false;

        if (result.Ok)
        {
            // The window follows the state it was applied to: it stops being the pairing
            // screen on its own once that state is linked.
            Bind();
            return;
        }

        // Only these two reasons keep the user on this screen. Any other reason, including none,
        // shows the error screen.
        switch (result.Reason)
        {
            case "TOO_MANY_ATTEMPTS":
                Fail(T.Get("connect.tooMany"));
                break;
            case "NETWORK_ERROR":
                Fail(T.Get("connect.error"));
                break;
            default:
                // Wrong or expired code: show the pairing error screen.
                Host.ShowPairingError();
                break;
        }
    }

    private void Fail(string message)
    {
        _message.Text = message;
        _field.InvalidLook = true;
        Bind();
        DoLayout();
    }

    public override void DoLayout()
    {
        var width = ContentWidth;
        var y = Pad;
        y = PlaceText(_title, y, Pad, width) + S(4);
        y = PlaceText(_text, y, Pad, width) + S(16);
        _field.SetBounds(Pad, y, width, S(48));
        y += S(48);
        // The gap above the message exists only while it has text. If an empty message measures 0
        // high, PlaceText also hides it and only the S(12) after it remains.
        y += _message.Text.Length > 0 ? S(8) : 0;
        y = PlaceText(_message, y, Pad, width) + S(12);
        _action.SetBounds(Pad, y, width, S(44));
        y += S(44) + S(20);
        y = PlaceText(_whereTitle, y, Pad, width) + S(4);
        y = PlaceText(_whereText, y, Pad, width) + S(12);
        var portal = _portal.Preferred();
        var back = _back.Preferred();
        _portal.SetBounds(Pad, y, portal.Width, portal.Height);
        _back.SetBounds(Pad + portal.Width + S(16), y, back.Width, back.Height);
    }
}
