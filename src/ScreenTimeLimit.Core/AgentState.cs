using System.Text.Json;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

/// <summary>
/// Last-known agent state – the heartbeat fills LastResponse/LastSyncAt/LastError*,
/// a revocation sets RegistrationRevoked. Bumping
/// <see cref="SchemaVersion"/> for incompatible changes.
/// </summary>
public sealed record AgentState(
    bool PairingConfirmationShown,
    string? ChildName,
    HeartbeatResponse? LastResponse,
    DateTimeOffset? LastSyncAt,
    string? LastErrorCode,
    DateTimeOffset? LastErrorAt,
    int SchemaVersion = 1,
    IReadOnlyDictionary<string, string>? AccountSubjects = null,
    // Last revocation outcome, surfaced in the capability statement so the
    // account's circle can see the device was released, not that it failed.
    // Reset to false on every new pairing: history, not state.
    bool RegistrationRevoked = false);

/// <summary>
/// File-based state store. The caller passes an absolute FilePath.
/// Writes atomic (.tmp + move), harden call passes the tmp file before rename.
/// </summary>
public sealed class FileAgentStateStore : IAgentStateStore
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads, so property casing in the file
    /// does not matter on load.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _filePath;
    private readonly Action<string>? _harden;

    public FileAgentStateStore(string filePath, Action<string>? harden = null)
    {
        _filePath = filePath;
        _harden = harden;
    }

    public AgentState? Load()
    {
        // A missing, malformed or IO-failing file all give null, and the caller starts from a
        // fresh state.
        if (!File.Exists(_filePath)) return null;
        try
        {
            string raw = File.ReadAllText(_filePath);
            return JsonSerializer.Deserialize<AgentState>(raw, Json);
        }
        catch (JsonException) { return null; }
        catch (IOException) { return null; }
    }

    public void Save(AgentState state)
    {
        // The path is expected to be absolute, so the directory part is non-null.
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        // The tmp file sits beside the target on the same volume. A reader sees either the old
        // file or the new one, never a half-written file.
        string tmp = _filePath + ".tmp";
        string raw = JsonSerializer.Serialize(state, Json);
        File.WriteAllText(tmp, raw);
        // The harden call runs against the tmp file before rename – ordering intent: the child must not read inherited ACLs.
        _harden?.Invoke(tmp);
        // Overwrite replaces the previous state in one step. Without it, every save after the
        // first would throw.
        File.Move(tmp, _filePath, overwrite: true);
    }
}
