/*
 * Implements the UI backend over a PipeClient by sending messages to the agent and matching
 * replies to waiting requests. Each request kind keeps one pending TaskCompletionSource, which
 * every new request replaces and which a reply completes. State messages update State and raise
 * Changed. Connection events also raise Changed and record when the link last changed, which
 * ServiceReachable uses for a grace period. Every awaited request gives up after a timeout and
 * returns a fallback.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tray.Ui;

[SupportedOSPlatform("windows")]
internal sealed class PipeBackend : IUiBackend
{
    private readonly PipeClient _client;
    /// <summary>
    /// Written from client connection events and read by UI calls.
    /// </summary>
    private volatile bool _connected;
    private TaskCompletionSource<ConnectResultMessage>? _pendingConnect;
    private TaskCompletionSource<DiagnosticsReportMessage>? _pendingReport;
    private TaskCompletionSource<AccountsMessage>? _pendingAccounts;
    private TaskCompletionSource<ChooseAccountResultMessage>? _pendingChoose;
    // Codes and account picks sent and not yet answered on this connection. The agent answers them in
    // order, so an answer with more still to come is the late one to an attempt that timed out.
    private int _connectsUnanswered;
    private int _choicesUnanswered;

    public PipeBackend(PipeClient client)
    {
        _client = client;
        // A new connection resets both counts and records the time it started.
        _client.Connected += () => { _connected = true; _connectsUnanswered = _choicesUnanswered = 0; _lastConnectedAt = DateTimeOffset.UtcNow; Changed?.Invoke(); };
        // The time is recorded only on a drop from connected, so repeated disconnect events do not
        // extend the grace period.
        _client.Disconnected += () => { if (_connected) _lastConnectedAt = DateTimeOffset.UtcNow; _connected = false; Changed?.Invoke(); };
        _client.Received += OnMessage;
    }

    public StateMessage? State { get; private set; }

    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    private DateTimeOffset _lastConnectedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// For example, after a drop at time t, ServiceReachable stays true until t plus 8 seconds. At
    /// startup the period counts from _startedAt.
    /// </summary>
    private static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(8);

    public bool ServiceReachable
    {
        get
        {
            if (_connected)
            {
                return true;
            }

            var since = _lastConnectedAt == DateTimeOffset.MinValue ? _startedAt : _lastConnectedAt;
            return DateTimeOffset.UtcNow - since < StartupGrace;
        }
    }

    public event Action? Changed;

    public async Task<ConnectResultMessage> ConnectAsync(string code)
    {
        // Running continuations asynchronously keeps TrySetResult on the receive path from running
        // the awaiting UI code inline.
        var tcs = new TaskCompletionSource<ConnectResultMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Replaces any earlier pending connect. That earlier caller then finishes only through its
        // timeout.
        _pendingConnect = tcs;
        Interlocked.Increment(ref _connectsUnanswered);
        await _client.SendAsync(new ConnectMessage(code));
        // With no reply within 20 seconds, this returns a failed result with "NETWORK_ERROR".
        return await WithTimeout(tcs.Task, new ConnectResultMessage(false, "NETWORK_ERROR"));
    }

    /// <summary>
    /// Fire-and-forget: the send is not awaited and no reply is expected.
    /// </summary>
    public void Retry() => _ = _client.SendAsync(new RetryMessage());

    public void ConfirmationShown() => _ = _client.SendAsync(new ConfirmationShownMessage());

    public async Task<DiagnosticsReportMessage?> RequestReportAsync()
    {
        var tcs = new TaskCompletionSource<DiagnosticsReportMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingReport = tcs;
        await _client.SendAsync(new DiagnosticsRequestMessage());
        // Returns null if no report arrives within 3 seconds.
        return await WithTimeout(tcs.Task, timeout: TimeSpan.FromSeconds(3));
    }

    public async Task<AccountsMessage?> RequestAccountsAsync()
    {
        var tcs = new TaskCompletionSource<AccountsMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingAccounts = tcs;
        await _client.SendAsync(new AccountsRequestMessage());
        // Returns null if no account list arrives within 10 seconds.
        return await WithTimeout(tcs.Task, timeout: TimeSpan.FromSeconds(10));
    }

    public async Task<ChooseAccountResultMessage> ChooseAccountAsync(string sid)
    {
        var tcs = new TaskCompletionSource<ChooseAccountResultMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingChoose = tcs;
        Interlocked.Increment(ref _choicesUnanswered);
        await _client.SendAsync(new ChooseAccountMessage(sid));
        return await WithTimeout(tcs.Task, new ChooseAccountResultMessage(false, "NETWORK_ERROR"));
    }

    public string? CurrentUserSid
    {
        get
        {
            try
            {
                using var identity = WindowsIdentity.GetCurrent();
                // The SID string of the process user, or null when the identity has no user or
                // cannot be read.
                return identity.User?.Value;
            }
            catch (System.Security.SecurityException)
            {
                return null;
            }
        }
    }

    public void SendSession(bool locked) => _ = _client.SendAsync(new SessionMessage(true, locked));

    private void OnMessage(object message)
    {
        switch (message)
        {
            case StateMessage state:
                State = state;
                Changed?.Invoke();
                break;
            case ConnectResultMessage cr:
                if (Latest(ref _connectsUnanswered)) _pendingConnect?.TrySetResult(cr);
                break;
            case DiagnosticsReportMessage dr:
                _pendingReport?.TrySetResult(dr);
                break;
            case AccountsMessage am:
                _pendingAccounts?.TrySetResult(am);
                break;
            case ChooseAccountResultMessage cr:
                if (Latest(ref _choicesUnanswered)) _pendingChoose?.TrySetResult(cr);
                break;
        }
    }

    private static bool Latest(ref int unanswered)
    {
        // Example: two codes are sent, so the count is 2. The first reply lowers it to 1 and is
        // dropped. The second lowers it to 0 and is delivered.
        if (Interlocked.Decrement(ref unanswered) > 0) return false;
        unanswered = 0; // below zero when a request went out just before a reconnect reset the count
        return true;
    }

    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(20);

    private static async Task<T?> WithTimeout<T>(Task<T> task, T? fallback = default, TimeSpan? timeout = null)
    {
        // The delay is not cancelled when the reply wins. Awaiting the finished task passes on its
        // result or its exception.
        var winner = await Task.WhenAny(task, Task.Delay(timeout ?? ReplyTimeout));
        return winner == task ? await task : fallback;
    }
}
