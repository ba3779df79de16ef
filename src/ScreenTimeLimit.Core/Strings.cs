using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace ScreenTimeLimit.Core;

/// <summary>
/// Every word the agent shows a child or a parent, read from the embedded catalogue.
///
/// American English is the base and the fallback for every key a variant has not adapted.
/// </summary>
public sealed class Strings
{
    private readonly IReadOnlyDictionary<string, string> _catalog;
    private readonly Strings? _fallback;

    private Strings(IReadOnlyDictionary<string, string> catalog, Strings? fallback) =>
        (_catalog, _fallback) = (catalog, fallback);

    /// Resolves a BCP 47 tag. Anything that is not British resolves to American English —
    /// an unknown locale must never change wording and must never fail.
    public static Strings For(string? locale)
    {
        // American English loads on every call, even for en-GB, because it is the fallback beneath
        // the British catalogue.
        var us = Load("en-US", null);
        return Resolve(locale) == "en-GB" ? Load("en-GB", us) : us;
    }

    /// The word for <paramref name="key"/>, in this language if it adapted it, otherwise in
    /// American English, otherwise the key itself — a missing word is never an exception.
    public string Get(string key, params object[] args)
    {
        if (_catalog.TryGetValue(key, out var format))
            return args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        // The args travel down the chain. With no fallback, the bare key comes back unformatted.
        return _fallback?.Get(key, args) ?? key;
    }

    private static string Resolve(string? locale)
    {
        if (string.IsNullOrWhiteSpace(locale)) return "en-US";
        try
        {
            // GetCultureInfo normalises case, so "EN-gb" still resolves to en-GB. An unknown tag
            // throws and ends up American.
            var tag = CultureInfo.GetCultureInfo(locale.Trim()).Name;
            return string.Equals(tag, "en-GB", StringComparison.OrdinalIgnoreCase) ? "en-GB" : "en-US";
        }
        catch (CultureNotFoundException)
        {
            return "en-US";
        }
    }

    private static Strings Load(string tag, Strings? fallback)
    {
        using var stream = typeof(Strings).Assembly.GetManifestResourceStream($"i18n.{tag}.json")
            ?? throw new InvalidOperationException($"missing embedded catalog i18n.{tag}.json");
        var catalog = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
        // _note is a remark inside the catalogue file, not a word, so it is dropped.
        catalog.Remove("_note");
        return new Strings(catalog, fallback);
    }
}
