using System.Globalization;
using System.Text;

namespace ScreenTimeLimit.Core;

/// <param name="ErrorCodes">Only already-safe codes and literal HTTP statuses, never URLs or
/// exception text.</param>
/// <param name="LogLines">Redacted diagnostic lines.</param>
public sealed record DiagnosticsInfo(
    string AgentVersion,
    string OsVersion,
    string? DeviceId,
    string Pairing,
    string Internet,
    string Server,
    string AgentService,
    DateTimeOffset? LastSyncAt,
    IReadOnlyList<string> ErrorCodes,
    IReadOnlyList<string> LogLines);

/// <summary>
/// The support e-mail: a structured report in a <c>mailto:</c> link, trimmed to fit, and always
/// a way to send something.
/// </summary>
public static class SupportReport
{
    /// The longest <c>mailto:</c> link composed by default.
    public const int DefaultMaxLength = 1900;

    public static string Body(Strings s, DiagnosticsInfo? info, bool include, int maxLogLines = int.MaxValue)
    {
        var sb = new StringBuilder(s.Get("mail.intro"));
        // Without consent or without data, the body is the intro alone.
        if (!include || info is null) return sb.ToString();

        sb.AppendLine().AppendLine(s.Get("mail.diag.header"));
        Field(sb, s, "mail.diag.version", info.AgentVersion);
        Field(sb, s, "mail.diag.os", info.OsVersion);
        Field(sb, s, "mail.diag.device", info.DeviceId ?? "-");
        Field(sb, s, "mail.diag.pairing", info.Pairing);
        Field(sb, s, "mail.diag.internet", info.Internet);
        Field(sb, s, "mail.diag.server", info.Server);
        Field(sb, s, "mail.diag.service", info.AgentService);
        // Always UTC with a literal Z and invariant digits, whatever the machine's culture.
        Field(sb, s, "mail.diag.lastSync",
            info.LastSyncAt is { } at
                ? at.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                : "-");
        Field(sb, s, "mail.diag.errors",
            info.ErrorCodes.Count == 0 ? "-" : string.Join(", ", info.ErrorCodes));

        var kept = info.LogLines.Skip(Math.Max(0, info.LogLines.Count - maxLogLines)).ToArray();
        if (kept.Length > 0)
        {
            sb.AppendLine().AppendLine(s.Get("mail.diag.log"));
            foreach (var line in kept) sb.AppendLine(line);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Line endings become CRLF before escaping, so mixed \n and \r\n both encode as %0D%0A.
    /// </summary>
    public static string Mailto(string to, string subject, string body) =>
        $"mailto:{to}?subject={Uri.EscapeDataString(subject)}" +
        $"&body={Uri.EscapeDataString(body.Replace("\r\n", "\n").Replace("\n", "\r\n"))}";

    /// The link with as many of the newest log lines as still fit in <paramref name="maxLength"/>,
    /// falling back to a bare report, cut to length when even that will not fit.
    public static string Compose(string to, Strings s, DiagnosticsInfo? info, bool include, int maxLength = DefaultMaxLength)
    {
        var subject = s.Get("mail.subject");
        var logCount = include && info is not null ? info.LogLines.Count : 0;
        // Drops the oldest log line one at a time. At keep 0 the diagnostic fields are still
        // included.
        for (var keep = logCount; keep >= 0; keep--)
        {
            var link = Mailto(to, subject, Body(s, info, include, keep));
            if (link.Length <= maxLength) return link;
        }
        // Not even the fields fit, so the intro alone is sent. When that is still too long, the
        // link is cut to maxLength.
        var bare = Mailto(to, subject, Body(s, null, false));
        return bare.Length <= maxLength ? bare : bare[..maxLength];
    }

    private static void Field(StringBuilder sb, Strings s, string key, string value)
        => sb.Append(s.Get(key)).Append(": ").AppendLine(value);
}
