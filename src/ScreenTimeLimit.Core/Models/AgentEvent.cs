using System;
using System.Collections.Generic;

namespace ScreenTimeLimit.Core.Models;

/// <summary>An account-security event reported to the super parent.</summary>
public sealed record AgentEvent(string Kind, DateTimeOffset At, IReadOnlyDictionary<string, string>? Details = null);

/// <summary>A batch of agent events sent to the server.</summary>
public sealed record EventsRequest(IReadOnlyList<AgentEvent> Events);
