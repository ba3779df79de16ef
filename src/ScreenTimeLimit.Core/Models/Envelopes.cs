/*
 * Records for pairing: a request sends an installation token and machine details, and the response
 * returns a device id, secret and optional child name.
 */
using System.Text.Json.Serialization;

namespace ScreenTimeLimit.Core.Models;

public sealed record AllowedHours(
    string Type,
    string Start,
    string End);

public sealed record PairRequest(
    string InstallationToken,
    MachineInfo MachineInfo);

public sealed record PairResponse(
    Guid DeviceId,
    string DeviceSecret,
    string? ChildName = null);

public sealed record MachineInfo(
    string Hostname,
    string OsVersion,
    string AgentVersion,
    string Timezone,
    [property: JsonConverter(typeof(UpperSnakeCaseEnumConverter<InstallChannel>))]
    InstallChannel InstallChannel = InstallChannel.Msi);
