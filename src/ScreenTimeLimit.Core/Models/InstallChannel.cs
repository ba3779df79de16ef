using System.Text.Json.Serialization;

namespace ScreenTimeLimit.Core.Models;

[JsonConverter(typeof(UpperSnakeCaseEnumConverter<InstallChannel>))]
public enum InstallChannel
{
    /// <summary>The classic MSI / admin install — may also run the updater
    /// (protocol.md §2). Wire/lower form "msi".</summary>
    Msi,
    /// <summary>The Microsoft Store install — no host-side updater, ever
    /// (protocol.md §2). Wire/lower form "store".</summary>
    Store,
}
