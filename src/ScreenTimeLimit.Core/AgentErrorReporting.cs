/*
 * Configures Sentry crash reporting for the agent and rewrites each event and breadcrumb before it
 * is sent. Configure installs Scrub as the before-send hook and rebuilds breadcrumbs through
 * Clean. Scrub drops any event whose exception chain holds a network or timeout error; for other
 * events it blanks identifying fields and cleans message and exception text. Clean runs
 * LogRedactor.Redact, then replaces user-profile paths, then replaces email-like text. LoadDsn and
 * LoadEnvironment read trimmed string settings from the ScreenTimeLimit section of
 * appsettings.json and give null when a setting is absent, blank or unreadable.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Sentry;

namespace ScreenTimeLimit.Core;

/// <summary>Sanitizes desktop-agent crash reports before they leave the PC.</summary>
public static partial class AgentErrorReporting
{
    /// <summary>
    /// Matches a drive letter, the Users folder and the next segment up to a backslash, whitespace
    /// or quote, so C:\Users\alice\Documents becomes C:\Users\&lt;user&gt;\Documents.
    /// </summary>
    [GeneratedRegex(@"[A-Za-z]:\\Users\\[^\\\s""']+", RegexOptions.IgnoreCase)]
    private static partial Regex UserProfilePath();

    /// <summary>
    /// At least one dotted suffix is required, so user@localhost is not replaced.
    /// </summary>
    [GeneratedRegex(@"[\w.+-]+@[\w-]+(\.[\w-]+)+")]
    private static partial Regex Email();

    public static void Configure(
        SentryOptions options,
        string dsn,
        string environment,
        string release,
        string cacheDirectory)
    {
        // With a blank DSN every other option keeps its default.
        if (string.IsNullOrWhiteSpace(dsn))
        {
            options.Dsn = string.Empty; // Sentry's own word for "off"; left unset, it refuses to start
            return;
        }

        options.Dsn = dsn;
        options.Environment = environment;
        options.Release = release;
        // PII, session tracking and tracing are all off, so only error events and at most 50
        // breadcrumbs are sent.
        options.SendDefaultPii = false;
        options.AutoSessionTracking = false;
        options.TracesSampleRate = 0;
        options.MaxBreadcrumbs = 50;
        options.CacheDirectoryPath = cacheDirectory;
        options.SetBeforeSend((e, _) => Scrub(e));
        // Breadcrumbs are rebuilt with null data, so any data dictionary is dropped rather than
        // scrubbed, and a null type becomes "default".
        options.SetBeforeBreadcrumb(b => new Breadcrumb(
            Clean(b.Message) ?? "",
            b.Type ?? "default",
            null,
            b.Category,
            b.Level));
    }

    /// <summary>
    /// Scrub does not clear tags, so this GUID stays on events while the user fields are blanked.
    /// </summary>
    public static void SetDeviceId(Guid deviceId) =>
        SentrySdk.ConfigureScope(s => s.SetTag("device_id", deviceId.ToString()));

    /// <summary>Runs before transport. Routine network failures are dropped, never queued.</summary>
    public static SentryEvent? Scrub(SentryEvent e)
    {
        try
        {
            // This runs before any field is changed, and the loop follows InnerException, so a
            // wrapper around a SocketException is dropped too.
            if (IsNetworkFailure(e.Exception))
            {
                return null;
            }

            e.ServerName = null;
            e.User.Id = null;
            e.User.Username = null;
            e.User.Email = null;
            e.User.IpAddress = null;
            e.Contexts.Device.Name = null;

            if (e.Message is { } m)
            {
                m.Formatted = Clean(m.Formatted);
                m.Message = Clean(m.Message);
            }

            // Only each exception's Value text is cleaned, and stack frames are left unchanged.
            if (e.SentryExceptions is { } exceptions)
            {
                foreach (var ex in exceptions)
                {
                    ex.Value = Clean(ex.Value);
                }
            }

            return e;
        }
        catch (Exception)
        {
            // Never let the crash reporter turn into another failure mode.
            return null;
        }
    }

    /// <summary>
    /// Reads the DSN from appsettings.json in the given directory. A missing setting means "off".
    /// </summary>
    public static string? LoadDsn(string directory) => LoadSetting(directory, "SentryDsn");

    /// <summary>
    /// A missing or blank SentryEnvironment yields "prod".
    /// </summary>
    public static string LoadEnvironment(string directory) => LoadSetting(directory, "SentryEnvironment") ?? "prod";

    private static string? LoadSetting(string directory, string name)
    {
        try
        {
            var path = Path.Combine(directory, "appsettings.json");
            if (!File.Exists(path))
            {
                return null;
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // A non-string value such as a number yields null, the same as a missing key.
            return doc.RootElement.TryGetProperty("ScreenTimeLimit", out var section)
                   && section.TryGetProperty(name, out var value)
                   && value.ValueKind == JsonValueKind.String
                   && !string.IsNullOrWhiteSpace(value.GetString())
                ? value.GetString()!.Trim()
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Only JSON, I/O and access errors become null, and any other exception propagates.
            return null;
        }
    }

    /// <summary>
    /// Null passes through unchanged.
    /// </summary>
    private static string? Clean(string? text) =>
        text is null
            ? null
            : Email().Replace(UserProfilePath().Replace(LogRedactor.Redact(text), @"C:\Users\<user>"), "[email]");

    private static bool IsNetworkFailure(Exception? ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            // TaskCanceledException is included, so cancelled requests are dropped as well.
            if (current is HttpRequestException or System.Net.WebException or System.Net.Sockets.SocketException
                or TaskCanceledException or TimeoutException)
            {
                return true;
            }
        }

        return false;
    }
}
