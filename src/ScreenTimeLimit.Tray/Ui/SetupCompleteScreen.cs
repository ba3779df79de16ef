/*
 * Final setup screen. Bind reads the backend state and fills the title, the text, three info rows
 * and the step note, choosing its wording by whether a child account name is present. DoLayout
 * stacks these from the top and pins the full-width button to the bottom. Bind has to run before
 * DoLayout, because layout depends on the texts and on the step note's visibility. The button
 * calls the host's ConfirmationAcknowledged.
 */
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// Setup complete: sums up the child, the account and the computer and, while the account
/// is not connected yet, shows the step note.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SetupCompleteScreen : ScreenView
{
    public override string Id => "setup-complete";

    private readonly TextBlock _title;
    private readonly TextBlock _text;
    private readonly PrimaryButton _home;
    private readonly RowList _rows = new();
    private readonly StepNote _step = new();

    public SetupCompleteScreen(IScreenHost host) : base(host)
    {
        _title = Txt(Weight.Bold, 22f);
        _text = Txt(Weight.Regular, 13f, Theme.TextMuted);
        _home = Primary(host.ConfirmationAcknowledged);
        _rows.BackColor = BackColor;
        _step.BackColor = BackColor;
        Controls.AddRange(new Control[] { _title, _text, _rows, _step, _home });
    }

    public override void Bind()
    {
        var state = Host.Backend.State;
        var child = state?.ChildName ?? string.Empty;
        var account = state?.ChildAccountName;
        _title.Text = T.Get("complete.title");
        // A null account name selects the "linked" wording. The account row then shows "not
        // connected" in the warning tone.
        _text.Text = account is null
            ? T.Get("complete.textLinked", child)
            : T.Get("complete.textConnected", child);
        _rows.Rows = new[]
        {
            new InfoRow(T.Get("complete.child"), child),
            account is null
                ? new InfoRow(T.Get("complete.account"), T.Get("complete.notConnected"), StatusTone.Warning)
                : new InfoRow(T.Get("complete.account"), account),
            new InfoRow(T.Get("complete.computer"), state?.ComputerName ?? string.Empty),
        };
        // The step note shows only while no account name is present.
        _step.Visible = account is null;
        _step.Title = T.Get("complete.stepTitle");
        _step.Body = T.Get("complete.stepText");
        _home.Text = T.Get("complete.home");
    }

    public override void DoLayout()
    {
        var x = Pad;
        var w = ContentWidth;
        var y = Pad;
        y = PlaceText(_title, y, x, w) + S(4);
        y = PlaceText(_text, y, x, w) + S(16);
        // Sized for exactly three rows, which matches the three rows that Bind builds.
        var rowsHeight = _rows.HeightFor(3);
        _rows.SetBounds(x, y, w, rowsHeight);
        y += rowsHeight + S(16);
        // The step note takes room only when visible, and y is not advanced past it. The home
        // button is placed from the bottom edge regardless.
        if (_step.Visible)
        {
            var stepHeight = _step.HeightFor(w);
            _step.SetBounds(x, y, w, stepHeight);
        }
        _home.SetBounds(x, Height - Pad - S(44), w, S(44));
    }
}
