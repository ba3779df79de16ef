/*
 * Reads an installation token from a file, trimmed, and treats a missing or blank file as no
 * token; Consume deletes the file so later reads return null.
 */
namespace ScreenTimeLimit.Core;

public sealed class FileInstallationTokenSource : IInstallationTokenSource
{
    private readonly string _path;

    public FileInstallationTokenSource(string filePath)
    {
        _path = filePath;
    }

    public string? Read()
    {
        if (!File.Exists(_path)) return null;
        var token = File.ReadAllText(_path).Trim();
        return token.Length == 0 ? null : token;
    }

    public void Consume()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
