using System;
using System.Collections.Generic;

namespace ScreenTimeLimit.Core.Models;

/// <summary>POST /devices/{id}/heartbeat: liveness and policy poll.</summary>
public sealed record HeartbeatRequest(
    Guid DeviceId,
    bool SessionActive,
    int IdleSeconds,
    DateTimeOffset WallClock,
    long MonotonicUptimeSeconds,
    bool OsAccountIsAdmin,
    string AgentVersion,
    int? PolicyVersion,
    InstallChannel InstallChannel = InstallChannel.Msi,
    ConsoleAccount? ConsoleAccount = null,
    IReadOnlyList<OsAccount>? Accounts = null,
    IReadOnlyList<HeldUnlockKey>? HeldUnlockKeys = null,
    IReadOnlyList<ParentUnlockClaim>? ParentUnlocks = null);

/// <summary>The interactive console user's OS account SID — the HKCU hive key.</summary>
public sealed record ConsoleAccount(string Sid);

/// <summary>An OS account on the device; <see cref="Administrator"/> is informational only.</summary>
public sealed record OsAccount(string Sid, string Name, bool Administrator);
