namespace ScreenTimeLimit.Tray.Ui;

/// <summary>
/// The pairing code box: six letters and digits, shown in two groups of three ("K7P-4MX") as they
/// are typed. Enter submits.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class CodeField : UiControl
{
    /// <summary>
    /// The stored code never holds more than this many characters: typing stops here, and Normalize
    /// cuts anything longer.
    /// </summary>
    public const int Length = 6;

    private string _normalized = string.Empty;
    private bool _invalid;

    public CodeField()
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        Cursor = Cursors.IBeam;
    }

    public event Action? Submit;

    /// <summary>Raised when the child's typing (not the program) changed the code.</summary>
    public event Action? TextChangedByUser;

    public string Placeholder { get; set; } = string.Empty;

    /// <summary>The code as shown, with its hyphen.</summary>
    public string Code
    {
        // The hyphen is added only for display and only after the third character: "K7P4" shows as
        // "K7P-4", and "K7P" shows with no hyphen.
        get => _normalized.Length <= 3 ? _normalized : _normalized.Substring(0, 3) + "-" + _normalized.Substring(3);
        set
        {
            _normalized = Normalize(value);
            Invalidate();
        }
    }

    /// <summary>The code as the agent takes it: upper-case letters and digits only.</summary>
    public string Normalized => _normalized;

    public bool IsComplete => _normalized.Length == Length;

    public bool InvalidLook
    {
        get => _invalid;
        set { _invalid = value; Invalidate(); }
    }

    /// <summary>
    /// Drops anything that is not a letter or digit, including a pasted hyphen, upper-cases the
    /// rest and keeps the first six. For example, "k7p-4mx9" becomes "K7P4MX".
    /// </summary>
    private static string Normalize(string? text) =>
        new string((text ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).Take(Length).ToArray());

    /// <summary>
    /// Marking Enter as an input key sends it to this control's key handlers instead of having it
    /// taken as a dialog key.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (e.KeyChar == '\r')
        {
            Submit?.Invoke();
        }
        else if (e.KeyChar == '\b' && _normalized.Length > 0)
        {
            Edited(_normalized.Substring(0, _normalized.Length - 1));
        }
        else if (char.IsLetterOrDigit(e.KeyChar) && _normalized.Length < Length)
        {
            // A lower-case letter is appended as typed, and the Code setter upper-cases it. Keys
            // other than letters and digits, and typing past six characters, change nothing.
            Edited(_normalized + e.KeyChar);
        }
        // Every key press is marked handled, including ignored ones and Backspace on an empty
        // code.
        e.Handled = true;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        base.OnMouseDown(e);
    }

    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

    private void Edited(string code)
    {
        // The code is set before the event is raised, so handlers read the new value.
        Code = code;
        TextChangedByUser?.Invoke();
    }

    protected override void Draw(Graphics g)
    {
        g.Clear(Parent?.BackColor ?? Theme.Bg);
        // The invalid look wins over focus, so an error border stays visible while the child
        // types.
        var border = _invalid ? Theme.Blocked : Focused ? Theme.Accent : Theme.Border;
        Theme.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), S(12), Theme.Surface, border, Focused || _invalid ? 2f : 1f);
        var empty = _normalized.Length == 0;
        // The placeholder replaces the text only when the code is empty, so no caret is drawn
        // then.
        var text = empty ? Placeholder : Code + (Focused ? "|" : string.Empty);
        Theme.DrawText(g, text, Theme.Font(Weight.SemiBold, 20, DeviceDpi), empty ? Theme.TextSubtle : Theme.Text,
            new Rectangle(S(16), 0, Width - S(32), Height), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
    }
}
