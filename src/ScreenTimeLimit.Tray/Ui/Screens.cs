using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

/// <summary>
/// One screen of the client window. A screen knows how to fill itself in from the current state and
/// how to lay itself out; the window decides which one is shown. Every piece of text a screen shows
/// comes from <see cref="Strings"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal abstract class ScreenView : Control
{
    public abstract string Id { get; }

    /// <summary>Fill the screen in from the current state.</summary>
    public abstract void Bind();

    /// <summary>Place the screen's controls. Sizes are in this screen's own pixels.</summary>
    public abstract void DoLayout();

    protected ScreenView(IScreenHost host)
    {
        Host = host;
        SetStyle(
            ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Bg;
        Visible = false;
    }

    protected IScreenHost Host { get; }

    protected Strings T => Host.Strings;

    /// <summary>Hides <c>Control.DeviceDpi</c>, which Mono lacks.</summary>
    public new int DeviceDpi => Theme.DpiOf(this);

    /// <summary>
    /// Scales design pixels to this screen's DPI, so layouts are written once at 96-DPI sizes.
    /// </summary>
    protected int S(int px) => Theme.S(px, DeviceDpi);

    /// <summary>The inset every screen keeps from the window edge.</summary>
    protected int Pad => S(20);

    protected int ContentWidth => Width - 2 * Pad;

    /// <summary>Called when the screen is shown; a good place to focus a control.</summary>
    public virtual void OnShown()
    {
    }

    /// <summary>
    /// Runs on every layout pass, so DoLayout must be repeatable and set every control's bounds
    /// each time.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        DoLayout();
    }

    protected TextBlock Txt(Weight weight, float px, Color? color = null, bool center = false, bool wrap = true) =>
        new() { Weight = weight, Px = px, Color = color ?? Theme.Text, Center = center, Wrap = wrap, BackColor = BackColor };

    protected QuietLink Link(Action onClick, Color? color = null)
    {
        var link = new QuietLink { BackColor = BackColor };
        if (color is { } c) link.LinkColor = c;
        link.Click += (_, _) => onClick();
        return link;
    }

    protected PrimaryButton Primary(Action onClick)
    {
        var button = new PrimaryButton { BackColor = BackColor };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>Place a text block at a given column and return the y below it.</summary>
    protected int PlaceText(TextBlock block, int y, int x, int width)
    {
        var height = block.HeightFor(width);
        // Text that measures zero high is hidden rather than left as an empty gap.
        block.Visible = height > 0;
        block.SetBounds(x, y, width, Math.Max(height, 0));
        return y + height;
    }

    protected int PlaceLinks(int y, params QuietLink[] links)
    {
        var gap = S(16);
        var sizes = links.Select(l => l.Preferred()).ToArray();
        var total = sizes.Sum(s => s.Width) + gap * (sizes.Length - 1);
        // Links are centred as a group. Example: width 400, links 80 and 100 wide, gap 16: total
        // 196, so the first starts at x = 102.
        var x = (Width - total) / 2;
        // Needs at least one link; Max throws on an empty array.
        var height = sizes.Max(s => s.Height);
        for (var i = 0; i < links.Length; i++)
        {
            links[i].SetBounds(x, y, sizes[i].Width, height);
            x += sizes[i].Width + gap;
        }

        return y + height;
    }
}
