/*
 * Persists UnlockState as indented JSON at one path, and returns UnlockState.Empty when the file
 * is missing, unparseable or unreadable. Save writes a sibling ".tmp" file, passes its path to the
 * optional harden callback, then moves it over the target.
 */
using System.Text.Json;

namespace ScreenTimeLimit.Core;

public sealed class FileUnlockStateStore : IUnlockStateStore
{
    /// <summary>
    /// Web defaults write camelCase property names and read them case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _filePath;
    private readonly Action<string>? _harden;

    public FileUnlockStateStore(string filePath, Action<string>? harden = null)
    {
        _filePath = filePath;
        _harden = harden;
    }

    public UnlockState Load()
    {
        if (!File.Exists(_filePath))
        {
            return UnlockState.Empty;
        }

        try
        {
            // A file holding the JSON literal null deserializes to null, which also falls back to
            // Empty.
            return JsonSerializer.Deserialize<UnlockState>(File.ReadAllText(_filePath), Json)
                   ?? UnlockState.Empty;
        }
        catch (JsonException)
        {
            // Hand-edited file that drifted out of schema
            return UnlockState.Empty;
        }
        catch (IOException)
        {
            return UnlockState.Empty;
        }
    }

    public void Save(UnlockState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);

        // Atomic write: temp file then move, so a crash never leaves a half-written state
        var tmp = _filePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(state, Json));
        // The callback sees the temp path before the move replaces the target.
        _harden?.Invoke(tmp);
        File.Move(tmp, _filePath, overwrite: true);
    }
}
