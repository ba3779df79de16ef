/*
 * Builds the agent's portal link, help link and support address from the ScreenTimeLimit section
 * of appsettings.json, with built-in constants as fallbacks. Load returns the shared Defaults
 * instance when the file or section is missing or parsing fails. Otherwise it resolves each field
 * on its own, so one bad value does not discard the others. WebUrl accepts only absolute http or
 * https URLs, and Text trims values and rejects blanks.
 */
using System.Text.Json;

namespace ScreenTimeLimit.Core;

/// <summary>
/// Web links the Windows agent exposes. Production defaults need no appsettings entry; missing or
/// unsafe settings fall back so a bad build or copied file cannot strand the child with a dead link.
/// </summary>
public sealed record AgentLinks(string PortalUrl, string HelpUrl, string SupportEmail)
{
    public const string DefaultPortalUrl = "https://app.parental-portal.example";
    public const string DefaultHelpUrl = "https://parental-portal.example/help";
    public const string DefaultSupportEmail = "support@parental-portal.example";

    private static readonly AgentLinks _defaults = new(DefaultPortalUrl, DefaultHelpUrl, DefaultSupportEmail);

    public static AgentLinks Defaults => _defaults;

    public static AgentLinks Load(string directory)
    {
        var path = Path.Combine(directory, "appsettings.json");
        try
        {
            if (!File.Exists(path))
            {
                return Defaults;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            if (!document.RootElement.TryGetProperty("ScreenTimeLimit", out var section))
            {
                return Defaults;
            }

            // Keys come from nameof, so the JSON must use exactly PortalUrl, HelpUrl and
            // SupportEmail, because TryGetProperty is case-sensitive.
            return new AgentLinks(
                WebUrl(section, nameof(PortalUrl), DefaultPortalUrl),
                WebUrl(section, nameof(HelpUrl), DefaultHelpUrl),
                Text(section, nameof(SupportEmail)) ?? DefaultSupportEmail);
        }
        catch (JsonException)
        {
            return Defaults;
        }
        catch (IOException)
        {
            // UnauthorizedAccessException is not caught here, unlike in LoadSetting, so it
            // propagates to the caller.
            return Defaults;
        }
    }

    private static string? Text(JsonElement section, string name)
    {
        return section.TryGetProperty(name, out var value) &&
               value.ValueKind == JsonValueKind.String &&
               !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : null;
    }

    private static string WebUrl(JsonElement section, string name, string fallback)
    {
        var text = Text(section, name);
        return text is not null &&
               Uri.TryCreate(text, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            ? text
            : fallback;
    }
}
