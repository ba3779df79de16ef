using System.Security.Cryptography;
using System.Text.Json;

namespace ScreenTimeLimit.Core;

/// <summary>
/// The keys this device is entitled to honor, one per child, on disk as hex strings.
///
/// The file is not encrypted; the caller may harden it after each write.
/// </summary>
public interface IUnlockKeyStore
{
    /// <summary>Null when this device holds no key for the child.</summary>
    byte[]? Load(Guid childId);

    /// <summary>
    /// This is a fresh copy read from the file; changing it does not change the store.
    /// </summary>
    IReadOnlyDictionary<Guid, byte[]> All();
}

public sealed class FileUnlockKeyStore : IUnlockKeyStore, IUnlockKeySink
{
    /// <summary>
    /// 32 bytes is 64 hex characters on disk.
    /// </summary>
    public const int KeyBytes = 32;

    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _filePath;
    private readonly Action<string>? _harden;
    private readonly object _gate = new();

    public FileUnlockKeyStore(string filePath, Action<string>? harden = null)
    {
        _filePath = filePath;
        _harden = harden;
    }

    public byte[]? Load(Guid childId)
    {
        lock (_gate)
        {
            // Every call rereads the file. A missing or unreadable file gives null.
            return ReadAll().GetValueOrDefault(childId);
        }
    }

    public IReadOnlyDictionary<Guid, byte[]> All()
    {
        lock (_gate)
        {
            return ReadAll();
        }
    }

    /// <summary>
    /// Additions are applied before removals, so an id in both ends up removed. A file that fails
    /// to read counts as empty here too, and only the new entries are then written.
    /// </summary>
    public void Apply(IReadOnlyDictionary<Guid, byte[]> add, IReadOnlyCollection<Guid> remove)
    {
        lock (_gate)
        {
            var keys = new Dictionary<Guid, byte[]>(ReadAll());
            foreach (var (childId, key) in add)
            {
                keys[childId] = key;
            }
            foreach (var childId in remove)
            {
                keys.Remove(childId);
            }
            WriteAll(keys);
        }
    }

    /// <summary>Forget every key the family owns. The computer reverts to plain timed access.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            try
            {
                File.Delete(_filePath);
            }
            catch (IOException)
            {
                // Already gone is already the answer
            }
        }
    }

    /// <summary>A key is exactly what the server hands down: 64 hex characters. Anything else
    /// is the envelope's fault, not this device's.</summary>
    public static byte[]? Parse(string text)
    {
        var trimmed = text.Trim();
        // The length is checked first. Short, long or odd-length text is rejected without
        // attempting a hex parse.
        if (trimmed.Length != KeyBytes * 2)
        {
            return null;
        }
        try
        {
            // Upper- and lowercase hex are both accepted.
            return Convert.FromHexString(trimmed);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private Dictionary<Guid, byte[]> ReadAll()
    {
        var keys = new Dictionary<Guid, byte[]>();
        try
        {
            if (!File.Exists(_filePath))
            {
                return keys;
            }

            // A file holding JSON null reads as an empty book.
            var raw = JsonSerializer.Deserialize<Dictionary<string, string>>(
                          File.ReadAllText(_filePath), Json)
                      ?? new Dictionary<string, string>();

            foreach (var (id, hex) in raw)
            {
                if (Guid.TryParse(id, out var childId) && Parse(hex) is { } key)
                {
                    // Bad entries are dropped one at a time, not the whole book
                    keys[childId] = key;
                }
            }
        }
        catch (JsonException)
        {
            return new Dictionary<Guid, byte[]>();
        }
        catch (IOException)
        {
            return new Dictionary<Guid, byte[]>();
        }
        catch (UnauthorizedAccessException)
        {
            return new Dictionary<Guid, byte[]>();
        }

        return keys;
    }

    private void WriteAll(Dictionary<Guid, byte[]> keys)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);

        // Ids are written in hyphenated "D" form and keys in lowercase hex; ReadAll parses both
        // back.
        var raw = keys.ToDictionary(k => k.Key.ToString("D"), k => Convert.ToHexString(k.Value).ToLower(System.Globalization.CultureInfo.InvariantCulture));

        // Atomic: a crash never leaves half a book
        var tmp = _filePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(raw, Json));
        // Hardening runs on the temporary file, so it is in place before the file takes the real
        // name.
        _harden?.Invoke(tmp);
        // This replaces any existing file in one step.
        File.Move(tmp, _filePath, overwrite: true);
    }
}
