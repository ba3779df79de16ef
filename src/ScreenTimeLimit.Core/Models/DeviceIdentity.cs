using System;

namespace ScreenTimeLimit.Core.Models;

/// <summary>Result of device registration: stable identity + secret (device.json).</summary>
public sealed record DeviceIdentity(Guid DeviceId, string DeviceSecret, string? ChildName = null);
