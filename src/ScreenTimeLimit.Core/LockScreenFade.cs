namespace ScreenTimeLimit.Core;

// The child-tray lock curtain's fade-in through the gray palette: 1.5 s
// from Start to End. The tray's lock overlay paints it frame by
// frame; the vectors are the contract.
public readonly record struct Rgb(byte R, byte G, byte B);

public readonly record struct LockScreenColors(Rgb Background, Rgb Text, Rgb Hint);

public static class LockScreenFade
{
    public static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(1500);

    public static readonly Rgb Start = new(174, 179, 185);
    public static readonly Rgb End = new(74, 80, 88);

    // The text pair, part of the same curtain: the message
    // #E9EDF3, the priority hint #D5D9DE; both fade in from the background
    // over the same curve.
    public static readonly Rgb TextColor = new(233, 237, 243);
    public static readonly Rgb HintColor = new(213, 217, 222);

    public static LockScreenColors At(TimeSpan elapsed)
    {
        // t is clamped to 0..1: at 750 ms, t is 0.5 and the background is (124, 130, 136).
        // Negative times give Start and anything past 1.5 s gives End.
        var t = Math.Clamp(elapsed / Duration, 0, 1);
        var background = Mix(Start, End, t);
        // Text and hint mix from the current background, so at t=0 they match the background and
        // are invisible. At t=1 they reach their full colors.
        return new(background, Mix(background, TextColor, t), Mix(background, HintColor, t));
    }

    private static Rgb Mix(Rgb a, Rgb b, double t) => new(
        Lerp(a.R, b.R, t), Lerp(a.G, b.G, t), Lerp(a.B, b.B, t));

    /// <summary>
    /// Math.Round rounds halves to even: 129.5 becomes 130 and 136.5 becomes 136.
    /// </summary>
    private static byte Lerp(byte a, byte b, double t) =>
        (byte)Math.Round(a + (b - a) * t);
}
