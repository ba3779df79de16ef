using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

/// <summary>
/// Turns the daily verdict into what the agent may DO about it this cycle.
/// ONLY <see cref="VerdictType.Lock"/> may ever cause a lock: Unknown (no policy yet)
/// and Grace never lock. <see cref="EnforcementDecision.None"/>
/// means "do what you always did" — the service's push-model logout stays
/// exactly as it was; <see cref="EnforcementDecision.ShowOverlay"/> always means "POST
/// to the overlay's loopback endpoint".
/// </summary>
public sealed record EnforcementConfig(
    [property: JsonPropertyName("enforcementMode")] EnforcementMode Mode = EnforcementMode.Monitor,
    int LockMessageSeconds = 10,
    int LockLoopThreshold = 3,
    int LockLoopWindowSeconds = 300,
    string? Locale = null);

/// <summary>
/// LockTestArmed is checked before SafeMode and Monitor in Decide, so an armed test locks even in
/// safe mode.
/// </summary>
public sealed record EnforcementSettings(EnforcementConfig Config, bool SafeMode, bool LockTestArmed);

/// <summary>What this cycle does. <c>DoLock</c> covers the service's push logout
/// (Windows) and the inline-UI attempt (macOS, dev/test).</summary>
public sealed record EnforcementDecision(bool DoLock, bool ShowOverlay, string? Note, bool Enforcing = false)
{
    public static readonly EnforcementDecision None = new(false, false, null, false);
}

/// <summary>Per-process enforcement state: the loop counter and the lock-message clock.</summary>
public sealed class EnforcementPolicy(DateTimeOffset startedAt)
{
    /// <summary>
    /// Holds only the logins seen while locked that are still inside the loop window. It is emptied
    /// each time the threshold is reached.
    /// </summary>
    private readonly List<DateTimeOffset> _recentLogins = new();
    /// <summary>
    /// Starts at process start. A Lock verdict that arrives within LockMessageSeconds of startup
    /// therefore shows the message before any lock.
    /// </summary>
    private DateTimeOffset _messageFrom = startedAt;
    private bool _inLock;

    public bool LockTestFired { get; private set; }

    /// <summary>A login event happened. Counts the lock loop while locked; true = log it.</summary>
    public bool RecordLogin(DateTimeOffset at, EnforcementConfig config)
    {
        // Every login restarts the message clock, even when not locked. A lock that follows soon
        // after shows the message for the full LockMessageSeconds first.
        _messageFrom = at;
        if (!_inLock)
        {
            return false;
        }
        _recentLogins.Add(at);
        // With the defaults, the third login within 300 s of locked time returns true. Logins
        // older than the window before this one no longer count.
        _recentLogins.RemoveAll(t => t < at - TimeSpan.FromSeconds(config.LockLoopWindowSeconds));
        if (_recentLogins.Count < config.LockLoopThreshold)
        {
            return false;
        }
        // After a report the count starts over, so the next report needs another full threshold of
        // logins.
        _recentLogins.Clear();
        return true;
    }

    public EnforcementDecision Decide(VerdictType verdict, EnforcementSettings settings, DateTimeOffset now)
    {
        // Reset on every call so LockTestFired only describes this cycle's decision.
        LockTestFired = false;
        var config = settings.Config;

        if (verdict != VerdictType.Lock)
        {
            // Any other verdict ends the lock episode, so the next Lock verdict starts a new one.
            _inLock = false;
            return EnforcementDecision.None;
        }
        if (!_inLock)
        {
            _inLock = true;
            // On entering a lock, a message already running from startup or a login keeps its end
            // time. Otherwise the message starts now.
            if (!Explaining(now, config))
            {
                _messageFrom = now;
            }
        }

        if (settings.LockTestArmed)
        {
            LockTestFired = true;
            return new EnforcementDecision(DoLock: true, ShowOverlay: true, Note: "lock-test", Enforcing: true);
        }
        // Safe mode and monitor mode still show the overlay but never lock.
        if (settings.SafeMode || config.Mode == EnforcementMode.Monitor)
        {
            return new EnforcementDecision(
                DoLock: false, ShowOverlay: true,
                Note: settings.SafeMode ? "SAFE_MODE" : "monitor", Enforcing: false);
        }
        if (!Explaining(now, config))
        {
            return new EnforcementDecision(DoLock: true, ShowOverlay: true, Note: "enforce", Enforcing: true);
        }
        // Still inside the message window, so there is an overlay but no lock yet. Enforcing stays
        // true so the UI knows a lock is coming.
        return new EnforcementDecision(DoLock: false, ShowOverlay: true, Note: "lock message", Enforcing: true);
    }

    /// <summary>
    /// For example, a clock starting at 10:00:00 with the default 10 s gives 10:00:10.
    /// </summary>
    public DateTimeOffset MessageEndsAt(EnforcementConfig config) =>
        _messageFrom + TimeSpan.FromSeconds(config.LockMessageSeconds);

    /// <summary>
    /// The comparison is strict, so at exactly MessageEndsAt the message is over and Decide locks.
    /// </summary>
    private bool Explaining(DateTimeOffset now, EnforcementConfig config) => now < MessageEndsAt(config);
}

/// <summary>Reads the switches from the state directory: SAFE_MODE marker,
/// lock-test.txt, agent.local.json's enforcementMode.</summary>
public sealed class EnforcementSettingsProvider(string stateDirectory, EnforcementMode buildMode = EnforcementMode.Monitor)
{
    // Web names + enums as strings: agent.local.json is where a tech switches
    // monitor→enforce, and a serializer writes the C# names ("Monitor").
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private string ConfigPath => Path.Combine(stateDirectory, "agent.local.json");
    private string SafeModePath => Path.Combine(stateDirectory, "SAFE_MODE");
    private string LockTestPath => Path.Combine(stateDirectory, "lock-test.txt");

    public EnforcementSettings Read()
    {
        // Only the content "LOCK" arms the test, ignoring case and surrounding whitespace. An
        // empty file or any other text does not.
        var lockTest = File.Exists(LockTestPath)
            && File.ReadAllText(LockTestPath).Trim().Equals("LOCK", StringComparison.OrdinalIgnoreCase);
        return new EnforcementSettings(ReadConfig(), File.Exists(SafeModePath), lockTest);
    }

    public void DisarmLockTest()
    {
        if (File.Exists(LockTestPath))
        {
            // The file is overwritten rather than deleted, so Read stops arming the test.
            File.WriteAllText(LockTestPath, "DONE");
        }
    }

    private EnforcementConfig ReadConfig()
    {
        // Used when the file is missing, deserializes to null, or is not valid JSON. I/O errors
        // are not caught here and reach the caller.
        var fallback = new EnforcementConfig(Mode: buildMode);
        if (!File.Exists(ConfigPath))
        {
            return fallback;
        }
        try
        {
            var json = File.ReadAllText(ConfigPath);
            var parsed = JsonSerializer.Deserialize<EnforcementConfig>(json, Json);
            if (parsed is null)
            {
                return fallback;
            }
            // The property is OPTIONAL — absent means "this build's mode", and an
            // explicit value in the file wins even over a distribution build (the
            // dev/test account of an enforce tenant runs enforce).
            using var doc = JsonDocument.Parse(json);
            // A missing property deserializes to Monitor, the same as an explicit "monitor", so
            // only the raw JSON can tell the two apart.
            var hasMode = doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.EnumerateObject().Any(
                    p => p.Name.Equals("enforcementMode", StringComparison.OrdinalIgnoreCase));
            // For example, {"lockMessageSeconds":20} with an enforce build gives Enforce and 20 s.
            return hasMode ? parsed : parsed with { Mode = buildMode };
        }
        catch (JsonException)
        {
            return fallback;
        }
    }
}
