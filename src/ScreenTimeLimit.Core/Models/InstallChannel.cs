using System.Text.Json.Serialization;

namespace ScreenTimeLimit.Core.Models;

/// <summary>
/// Serialized as "MSI" and "STORE" by this converter, not camelCase like IpcCodec's enums.
/// </summary>
[JsonConverter(typeof(UpperSnakeCaseEnumConverter<InstallChannel>))]
public enum InstallChannel
{
    /// <summary>The classic MSI / admin install — may also run the updater.
    /// Wire form "MSI".</summary>
    Msi,
    /// <summary>The Microsoft Store install — no host-side updater, ever.
    /// Wire form "STORE".</summary>
    Store,
}
