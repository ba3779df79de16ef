/*
 * Persists the device identity as indented JSON in one file. Load returns null when the file is
 * missing or is not valid JSON. Save writes the file and then passes its path to the optional
 * harden callback, and Clear deletes the file.
 */
using System.Text.Json;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

public sealed class FileDeviceIdentityStore : IDeviceIdentityStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    private readonly string _path;
    private readonly Action<string>? _harden;

    public FileDeviceIdentityStore(string filePath, Action<string>? harden = null)
    {
        _path = filePath;
        _harden = harden;
    }

    public DeviceIdentity? Load()
    {
        if (!File.Exists(_path)) return null;

        try
        {
            return JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(_path), Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public void Save(DeviceIdentity identity)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(identity, Json));
        // Runs after the write so the callback acts on the finished file; it is skipped when no
        // callback was given.
        _harden?.Invoke(_path);
    }

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
