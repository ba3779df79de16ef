namespace ScreenTimeLimit.Core;

/// <summary>
/// The agent's recent diagnostic lines, in memory only until a report includes them. Redaction
/// happens on the way in, so nothing unscrubbed is ever held, displayed or sent.
/// </summary>
public sealed class LogRingBuffer
{
    private readonly Queue<string> _lines;
    private readonly object _gate;
    private readonly int _capacity;

    public LogRingBuffer(int capacity)
    {
        _capacity = capacity;
        _lines = new Queue<string>();
        _gate = new object();
    }

    public void Add(string line)
    {
        lock (_gate)
        {
            // Redaction happens before queuing, so every snapshot holds only redacted text. The
            // newest _capacity lines are kept, and with capacity 0 every line is dropped at once.
            _lines.Enqueue(LogRedactor.Redact(line));
            while (_lines.Count > _capacity) _lines.Dequeue();
        }
    }

    public string[] Snapshot()
    {
        // Copied under the gate, so the caller gets a stable array while Add continues.
        lock (_gate) return _lines.ToArray();
    }
}
