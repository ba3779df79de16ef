namespace ScreenTimeLimit.Core;

// Tray → agent: fetch the service's view of the device for the support report.
// Not gated on being connected — the NoAccess state still holds and reports the device ID and the log.
public sealed record DiagnosticsRequestMessage();

// Agent → tray: agent/OS versions, the paired device ID and the newest log lines.
public sealed record DiagnosticsReportMessage(
    string AgentVersion,
    string OsVersion,
    string? DeviceId,
    string[] LogLines);
