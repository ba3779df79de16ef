using System.Drawing.Drawing2D;

namespace ScreenTimeLimit.Tray.Ui;

/// Botão secundário — borda fina sobre superfície. Quando ocupado, mostra um arco
/// giratório ao lado do texto.
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class SecondaryButton : UiControl
{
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

    public bool Busy
    {
        get => _busy;
        set { _busy = value; _spin.Enabled = value; Invalidate(); }
    }

    public void Press() => OnClick(EventArgs.Empty);

    public Size Preferred()
    {
        var labelW = Theme.Measure(Text, Theme.Font(Weight.SemiBold, 13f, DeviceDpi), 100000, TextFormatFlags.SingleLine).Width;
        var spinner = _busy ? S(20) : 0;
        return new Size(labelW + S(32) + spinner, S(44));
    }

    protected override void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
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
    protected override bool IsInputKey(System.Windows.Forms.Keys keyData) =>
        keyData is System.Windows.Forms.Keys.Enter or System.Windows.Forms.Keys.Space
               || base.IsInputKey(keyData);
    protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
    {
        if (e.KeyCode is System.Windows.Forms.Keys.Enter or System.Windows.Forms.Keys.Space)
        {
            OnClick(EventArgs.Empty);
            e.Handled = true;
        }
        base.OnKeyDown(e);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing) _spin.Dispose();
        base.Dispose(disposing);
    }
}
