/*
 * Keeps a client connection to a named pipe open. RunAsync connects, publishes the stream for
 * SendAsync, then reads newline-separated messages decoded by IpcCodec and raises Received for
 * each. When the pipe breaks or the server closes it, the stream is cleared, Disconnected is
 * raised and a new connection is tried after two seconds, until cancellation. SendAsync writes one
 * encoded line to whichever stream is current and does nothing while disconnected.
 */
using System.IO.Pipes;
using System.Text;

namespace ScreenTimeLimit.Core;

/// <summary>Connects to the service's named pipe, and reconnects whenever
/// it drops.</summary>
public sealed class PipeClient
{
    /// <summary>
    /// Passing false means no byte-order mark is used.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);
    private static readonly TimeSpan Backoff = TimeSpan.FromSeconds(2);

    private readonly string _pipeName;

    private readonly string _serverName;

    /// <summary>
    /// Lets only one SendAsync write at a time, so lines from concurrent callers don't interleave.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly object _gate = new();
    /// <summary>
    /// Set only while connected; read and written under _gate.
    /// </summary>
    private Stream? _stream;

    public PipeClient(string pipeName, string serverName = ".")
    {
        _pipeName = pipeName;
        _serverName = serverName;
    }

    public event Action<object>? Received;
    public event Action? Connected;
    public event Action? Disconnected;

    public async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(_serverName, _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(ct);
                lock (_gate)
                {
                    _stream = pipe;
                }
                Connected?.Invoke();
                // Returns when the server closes the pipe; the loop then reconnects as it does
                // after an error.
                await ReadLoopAsync(pipe, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // Pipe broke; reconnect.
            }
            catch (TimeoutException)
            {
            }
            finally
            {
                // Runs on every exit, including a failed connect and cancellation, so Disconnected
                // can fire without a matching Connected.
                lock (_gate)
                {
                    _stream = null;
                }
                Disconnected?.Invoke();
            }

            try
            {
                await Task.Delay(Backoff, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    public async Task SendAsync(object message)
    {
        Stream? stream;
        lock (_gate)
        {
            stream = _stream;
        }
        // Messages sent while disconnected are dropped.
        if (stream is null)
        {
            return;
        }
        var bytes = Utf8.GetBytes(IpcCodec.Encode(message) + "\n");
        await _writeLock.WaitAsync();
        try
        {
            // Write failures are ignored here and reconnecting is left to RunAsync;
            // ObjectDisposedException covers a stream disposed after it was read from _stream.
            await stream.WriteAsync(bytes);
        }
        catch (IOException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task ReadLoopAsync(Stream pipe, CancellationToken ct)
    {
        var reader = new StreamReader(pipe, Utf8);
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) is not null)
        {
            // Lines that don't decode to a message are skipped.
            if (IpcCodec.Decode(line) is { } message)
            {
                Received?.Invoke(message);
            }
        }
    }
}
