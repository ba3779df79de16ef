using System.Text.RegularExpressions;

namespace ScreenTimeLimit.Core;

/// <summary>The single place diagnostic log lines are scrubbed before they are shown anywhere.
/// What the child sees before sending a report and what reaches support are the same text:
/// anything redacted here is redacted for both.</summary>
public static partial class LogRedactor
{
    /// <summary>Assignments and JSON fields whose value must never leave the device.</summary>
    [GeneratedRegex("(secret|token|password|passwd|signature)([\"']?\\s*[:=]\\s*[\"']?)([^\\s\"',}]+)", RegexOptions.IgnoreCase)]
    private static partial Regex Secret();

    /// <summary>
    /// Keeps the key and its separator, quotes included, and replaces only the value, which ends at
    /// whitespace, a quote, a comma or a brace.
    /// </summary>
    public static string Redact(string line) => Secret().Replace(line, "$1$2[redacted]");
}
