namespace ScreenTimeLimit.Core;

// The "create a local account" article deep-link, localized. Microsoft's support site takes a
// <lang>-<locale> path segment; unknown languages fall back to English (GB), not the
// headerless base path that just redirects the same way.
public static class MicrosoftSupport
{
    private const string Article = "windows/create-a-local-user-or-administrator-account" +
        "-in-windows-20de74e0-ac7f-3502-a866-32915af2a34d";
    private const string Fallback = "en-gb";

    private static readonly Dictionary<string, string> Locales = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en-gb"] = "en-gb",
        ["en-us"] = "en-us",
        ["en"] = "en-us",
        ["ru"] = "ru-ru",
        ["ru-ru"] = "ru-ru",
    };

    public static string CreateAccountUrl(string? locale)
    {
        // Null becomes an empty key, which matches no entry, so it also gets en-gb.
        var key = locale ?? string.Empty;
        // The exact tag is tried first, then the part before the first hyphen. "ru-UA" becomes
        // "ru" and so "ru-ru", while "de-DE" matches neither and gets en-gb.
        var segment = Locales.TryGetValue(key, out var full) ? full
            : Locales.TryGetValue(key.Split('-')[0], out var baseTag) ? baseTag
            : Fallback;
        return "https://support.microsoft.com/" + segment + "/" + Article;
    }
}
