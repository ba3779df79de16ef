/*
 * Turns each accepted log entry into one timestamped line and adds it, unredacted, to a shared
 * in-memory ring buffer, then appends a redacted copy to a size-bounded file. Loggers are cached
 * per category and all route through Write. Construction first reloads the last 200 lines of any
 * existing file into the ring, so history survives a restart. File errors are swallowed.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Logging;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Agent;

// Keeps recent agent log lines in an in-memory ring and in a bounded log file. Lines written to
// the file pass the secret redactor first; the file keeps one rotation of 512 KB.
internal sealed class AgentLogProvider : ILoggerProvider
{
    /// <summary>
    /// Checked before each append, so the file can exceed this by one line before it is moved
    /// aside.
    /// </summary>
    private const long MaxFileBytes = 512 * 1024;

    private readonly LogRingBuffer _ring;
    private readonly string? _filePath;
    /// <summary>
    /// Serializes the rotation check and the append across concurrent loggers.
    /// </summary>
    private readonly object _fileGate = new();
    private readonly ConcurrentDictionary<string, AgentLogger> _loggers = new();

    public AgentLogProvider(LogRingBuffer ring, string? filePath)
    {
        _ring = ring;
        _filePath = filePath;
        // Runs before any logger exists, so restored lines sit ahead of new ones in the ring.
        Preload();
    }

    public ILogger CreateLogger(string categoryName) => _loggers.GetOrAdd(categoryName, name => new AgentLogger(this, name));

    public void Dispose()
    {
    }

    private void Write(LogLevel level, string category, string message, Exception? ex)
    {
        // Keeps the text after the last dot; with no dot LastIndexOf gives -1, so the slice starts
        // at 0 and the whole name is kept, e.g. "A.B.HeartbeatService" becomes "HeartbeatService".
        var categoryShort = category[(category.LastIndexOf('.') + 1)..];
        // The level is padded to 11 characters, the length of "Information", so the columns line
        // up.
        var text = string.Create(CultureInfo.InvariantCulture, $"{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss}Z {level,-11} {categoryShort}: {message}");
        if (ex is not null) text += $" [{ex.GetType().Name}: {ex.Message}]";
        // One entry per physical line is what lets Preload re-read the file line by line.
        text = text.ReplaceLineEndings(" ");
        // The ring receives the unredacted text; only the file copy is redacted.
        _ring.Add(text);
        AppendToFile(LogRedactor.Redact(text));
    }

    // Bounded single-rotation file (512 KB -> .1).
    private void AppendToFile(string line)
    {
        if (_filePath is null) return;
        try
        {
            lock (_fileGate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
                if (File.Exists(_filePath) && new FileInfo(_filePath).Length > MaxFileBytes)
                    File.Move(_filePath, _filePath + ".1", true);
                File.AppendAllText(_filePath, line + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Diagnostics are best-effort; never break the agent over a locked/absent log.
        }
    }

    private void Preload()
    {
        if (_filePath is null || !File.Exists(_filePath)) return;
        try
        {
            // Lines read back here were redacted when written, so the ring can hold a mix of
            // redacted and unredacted entries.
            foreach (var line in File.ReadLines(_filePath).TakeLast(200)) _ring.Add(line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed class AgentLogger(AgentLogProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) =>
            // HttpClient request logs are debug noise that would also rotate real failures out.
            logLevel >= (category.StartsWith("System.Net.Http.HttpClient", StringComparison.Ordinal) ? LogLevel.Warning : LogLevel.Information);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel)) owner.Write(logLevel, category, formatter(state, exception), exception);
        }
    }
}
