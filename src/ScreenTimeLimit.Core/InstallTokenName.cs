using System.Text.RegularExpressions;

namespace ScreenTimeLimit.Core;

/// Pull the pairing token out of an installer file name.
///
/// It has to be filesystem-safe and copy/paste-safe — no spaces, slashes, `#` or `+`.
public static class InstallTokenName
{
    // 6–64 characters, and only the safe alphabet.
    private static readonly Regex Trailing = new(
        @"[-_]([A-Za-z0-9_-]{6,64})$",
        RegexOptions.Compiled);

    // A short code ("7K3-9QD"), anchored on the product name to avoid matching
    // unrelated lookalikes on downloads.
    private static readonly Regex ShortCode = new(
        @"ScreenTimeLimit[-_]([A-Za-z0-9]{3}-[A-Za-z0-9]{3})(?![A-Za-z0-9])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Browsers and Windows both append these when a name is taken, and they have to be
    // stripped before the token — otherwise the token we read is the *file's*
    // duplicate number, which validates as nothing.
    private static readonly Regex DuplicateSuffix = new(
        @"(?:\s*\(\d+\)|\s+-\s+\w+)+$",
        RegexOptions.Compiled);

    public static string? FromMsiFileName(string? msiPath)
    {
        if (string.IsNullOrEmpty(msiPath)) return null;

        var name = Path.GetFileNameWithoutExtension(msiPath);

        // The short code is checked *before* the duplicate suffix is stripped.
        var code = ShortCode.Match(name);
        // The short code wins outright, even with a duplicate suffix after it. For example,
        // "ScreenTimeLimit-7K3-9QD (1)" yields "7K3-9QD".
        if (code.Success) return code.Groups[1].Value;

        // For example, "Setup_abc123def (2)" becomes "Setup_abc123def", and the trailing match
        // gives "abc123def".
        var stripped = DuplicateSuffix.Replace(name, "");
        var match = Trailing.Match(stripped);
        return match.Success ? match.Groups[1].Value : null;
    }
}
