namespace ScreenTimeLimit.Core;

// One row of the device diagnostics: where this device stands right now, in
// the same vocabulary the API receipts use so the two can be compared
// directly. The tone is the only thing that crosses the IPC boundary either
// way, never a colour, so the capability statement's bubbles and this window
// always agree.
public sealed record DiagnosticsRow(string Label, string Value, StatusTone Tone);
