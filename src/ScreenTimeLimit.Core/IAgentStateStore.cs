namespace ScreenTimeLimit.Core;

/// <summary>Reads and persists the agent's <see cref="AgentState"/> as a separate
/// machine-wide state file — no required schedule-canonical field
/// lives in this file.</summary>
public interface IAgentStateStore
{
    /// <summary>Missing, unreadable, malformed, or oversized (>1 MB) states fall back to
    /// defaults (mode Monitor, link Unknown) — never a partial parse.</summary>
    AgentState? Load();

    /// <summary>
    /// Takes the whole state; this interface has no partial update.
    /// </summary>
    void Save(AgentState state);
}
