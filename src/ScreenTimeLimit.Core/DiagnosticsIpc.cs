namespace ScreenTimeLimit.Core;

// SessionAgent → VaultBridge (Protocol §1): fetch the service's view of the device for `stl status`.
// Not gated on being connected — the NoAccess state still holds and reports the device ID and the log.
public sealed record DiagnosticsRequestMessage();

// VaultBridge → SessionAgent: agent/OS versions, the paired device ID and the newest log lines.
public sealed record DiagnosticsReportMessage(
    string AgentVersion,
    string OsVersion,
    string? DeviceId,
    string[] LogLines);
