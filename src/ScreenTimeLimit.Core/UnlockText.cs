namespace ScreenTimeLimit.Core;

/// <summary>
/// The eight-digit code, formatted and read back for a child standing at the computer.
/// Presentation lives in Core so it is testable; WinForms only paints it.
/// </summary>
public static class UnlockText
{
    /// <summary>Keep digits, cap at eight, group 4-4. Fed live as the child types, so a
    /// hyphen is inserted as soon as a fifth digit arrives.</summary>
    public static string FormatInput(string typed)
    {
        // Null is read as empty, non-ASCII digits are dropped, and anything past
        // ParentUnlockCode.Digits is cut off before grouping.
        var digits = new string((typed ?? string.Empty).Where(char.IsAsciiDigit).Take(ParentUnlockCode.Digits).ToArray());
        // For example "12345" becomes "1234-5"; four digits or fewer get no hyphen.
        return digits.Length <= 4 ? digits : digits[..4] + "-" + digits[4..];
    }

    /// <summary>There is no Unlock button: reaching eight digits is the whole submission.</summary>
    public static bool IsComplete(string typed) =>
        ParentUnlockCode.Normalize(typed) is not null;

    /// <summary>Seconds to a minutes:seconds countdown, never below zero.</summary>
    public static string Countdown(long seconds)
    {
        var s = Math.Max(0, seconds);
        // For example 125 seconds gives "2:05"; minutes are not wrapped into hours, and a negative
        // input shows "0:00".
        return $"{s / 60}:{s % 60:D2}";
    }

    public static string? Describe(Strings s, UnlockResultMessage result)
    {
        // Any other status gives null, so the caller shows no message for it.
        return result.Status switch
        {
            UnlockStatus.Invalid => s.Get("unlock.invalid", result.AttemptsLeft),
            UnlockStatus.Throttled => s.Get("unlock.throttled", Countdown(result.RetryAfterSeconds)),
            UnlockStatus.Unavailable => s.Get("unlock.unavailable"),
            UnlockStatus.Malformed => s.Get("unlock.incomplete"),
            UnlockStatus.NoChild => s.Get("unlock.noChild"),
            _ => null
        };
    }
}
