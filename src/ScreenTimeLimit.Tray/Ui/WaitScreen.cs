/*
 * Shows one centered line of text. Its screen id and string key come from the constructor, so the
 * same class serves several waiting screens.
 */
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// <summary>A small screen that shows a single line of text while there is nothing to decide.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class WaitScreen : ScreenView
{
    private readonly string _key;
    private readonly TextBlock _text;

    public WaitScreen(IScreenHost host, string id, string key)
        : base(host)
    {
        _key = key;
        Id = id;
        _text = Txt(Weight.Medium, 15, Theme.TextMuted, center: true);
        Controls.Add(_text);
    }

    public override string Id { get; }

    public override void Bind() => _text.Text = T.Get(_key);

    public override void DoLayout()
    {
        var columnWidth = Math.Min(S(380), ContentWidth);
        var height = _text.HeightFor(columnWidth);
        // The line is centered both ways in a column of at most S(380). Bind must have set the
        // text first for the height to match it.
        _text.SetBounds((Width - columnWidth) / 2, (Height - height) / 2, columnWidth, height);
    }
}
