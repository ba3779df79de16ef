/*
 * Holds the agent's settings, bound from the "ScreenTimeLimit" configuration section, with the
 * defaults below used for absent keys. Every path property is derived from StateDirectory, so
 * changing that one value moves all state files.
 */
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Agent;

public sealed class AgentOptions
{
    public const string Section = "ScreenTimeLimit";

    public string ApiBaseUrl { get; set; } = "https://api.vendor.example";
    public string StateDirectory { get; set; } = @"C:\ProgramData\ScreenTimeLimit";
    public string PipeName { get; set; } = "ScreenTimeLimit.Agent";
    public int HeartbeatSeconds { get; set; } = 20;
    public int OfflineGraceMinutes { get; set; } = 30;
    public int ReconnectWindowSeconds { get; set; } = 60;
    public int ReconnectRetrySeconds { get; set; } = 3;
    public int PairRetrySeconds { get; set; } = 300;
    /// <summary>
    /// With no configured value this is the enum's zero value.
    /// </summary>
    public EnforcementMode EnforcementMode { get; set; }
    public bool SelfUpdateEnabled { get; set; } = true;
    /// <summary>
    /// Off unless configured.
    /// </summary>
    public bool AllowHttpUpdates { get; set; }
    public string InternetProbeUrl { get; set; } = "http://www.msftconnecttest.com/connecttest.txt";
    /// <summary>
    /// Get-only and computed, so configuration binding cannot set these paths individually.
    /// </summary>
    public string DeviceFilePath => Path.Combine(StateDirectory, "device.json");
    public string InstallationTokenPath => Path.Combine(StateDirectory, "installation-token.txt");
    public string EventQueuePath => Path.Combine(StateDirectory, "events.ndjson");
    public string AgentStatePath => Path.Combine(StateDirectory, "agent-state.json");
    public string UnlockKeyPath => Path.Combine(StateDirectory, "unlock-keys.json");
    public string UnlockStatePath => Path.Combine(StateDirectory, "unlock-state.json");
    public string UpdateDirectory => Path.Combine(StateDirectory, "update");
    public string LogFilePath => Path.Combine(StateDirectory, "agent.log");
}
