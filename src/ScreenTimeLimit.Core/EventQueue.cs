/*
 * Keeps events queued in a file, one JSON line per event, so they persist until sent. Enqueue
 * appends a line and keeps only the newest lines up to the cap. Snapshot parses the current lines.
 * FlushAsync reads a batch, passes it to the caller's send delegate outside the lock, then removes
 * only the lines that were sent. The _gate lock serializes each read-modify-write of the file
 * within this instance.
 */
using System.Text.Json;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

public sealed class EventQueue
{
    private static readonly JsonSerializerOptions Json =
        new(JsonSerializerDefaults.Web);

    private readonly string _path;
    /// <summary>
    /// Maximum number of lines kept; when it is exceeded, the oldest lines are dropped first.
    /// </summary>
    private readonly int _cap;
    private readonly object _gate = new();

    public EventQueue(string filePath, int cap = 500)
    {
        _path = filePath;
        _cap = cap;
    }

    public void Enqueue(AgentEvent e)
    {
        lock (_gate)
        {
            var lines = ReadLines();
            lines.Add(JsonSerializer.Serialize(e, Json));
            WriteLines(TrimToCap(lines));
        }
    }

    public IReadOnlyList<AgentEvent> Snapshot()
    {
        lock (_gate)
        {
            return Parse(ReadLines());
        }
    }

    public async Task FlushAsync(
        Func<IReadOnlyList<AgentEvent>, CancellationToken, Task> send,
        CancellationToken ct)
    {
        List<string> batch;
        lock (_gate)
        {
            batch = ReadLines();
        }
        if (batch.Count == 0) return;

        // Runs without the lock, so enqueues can continue meanwhile; if send throws, the file is
        // left as it was and the lines stay queued.
        await send(Parse(batch), ct);

        lock (_gate)
        {
            var current = ReadLines();
            // The cap may have dropped the oldest sent lines meanwhile: only those still at the head go.
            var sent = batch.Count;
            while (sent > 0 && !current.Take(sent).SequenceEqual(batch.Skip(batch.Count - sent))) sent--;
            // Example: the batch is A,B,C, and meanwhile the cap dropped A and D arrived, so
            // current is B,C,D; sent=3 fails, sent=2 matches B,C, and only D is kept.
            WriteLines(current.Skip(sent).ToList());
        }
    }

    private List<string> TrimToCap(List<string> lines)
    {
        return lines.Count <= _cap ? lines : lines.Skip(lines.Count - _cap).ToList();
    }

    private List<string> ReadLines()
    {
        if (!File.Exists(_path)) return new List<string>();
        return File.ReadAllLines(_path).Where(l => l.Length > 0).ToList();
    }

    private void WriteLines(List<string> lines)
    {
        if (lines.Count == 0)
        {
            File.Delete(_path);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllLines(_path, lines);
    }

    private static List<AgentEvent> Parse(IEnumerable<string> lines) =>
        lines.Select(l => JsonSerializer.Deserialize<AgentEvent>(l, Json)!).ToList();
}
