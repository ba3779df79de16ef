using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// The tray pipe: newline-delimited <see cref="IpcCodec"/> messages, one <see cref="TrayConnection"/>
/// per tray. Each tray gets the current state on connect and on every change, and its requests
/// answered. On Windows only this installation's tray is let in, with its session.
/// </summary>
public sealed class NamedPipeServer(AgentContext ctx, AgentEventBridge events, LogRingBuffer logRing, ILogger<NamedPipeServer> log)
    : BackgroundService
{
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly ConcurrentDictionary<int, TrayConnection> _trays = new();
    private int _nextId;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        ctx.StateChanged += state => Broadcast(state, _ => true);
        ctx.LockRequested += session => Broadcast(new LockMessage(), tray => tray.SessionId == session);
        var trayExe = Path.Combine(AppContext.BaseDirectory, "ScreenTimeLimit.Tray.exe");
        while (!stoppingToken.IsCancellationRequested)
        {
            var pipe = OperatingSystem.IsWindows()
                ? SecuredPipe.Create(ctx.Options.PipeName)
                : new NamedPipeServerStream(ctx.Options.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }
            int? session = OperatingSystem.IsWindows() ? TrayIdentifier.For(trayExe)(pipe) : AgentContext.LocalSession;
            if (session is null)
            {
                log.LogWarning("refused a pipe client that is not this installation's tray");
                await pipe.DisposeAsync();
                continue;
            }
            _ = ServeAsync(new TrayConnection(Interlocked.Increment(ref _nextId), session) { Stream = pipe }, stoppingToken);
        }
    }

    private async Task ServeAsync(TrayConnection tray, CancellationToken ct)
    {
        _trays[tray.Id] = tray;
        try
        {
            if (ctx.State is { } state) await SendAsync(tray, state);
            using var reader = new StreamReader(tray.Stream!, Utf8);
            while (await reader.ReadLineAsync(ct) is { } line)
            {
                if (IpcCodec.Decode(line) is { } message) await HandleAsync(tray, message, ct);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            _trays.TryRemove(tray.Id, out _);
            if (tray.SessionId is { } session && !_trays.Values.Any(t => t.SessionId == session)) ctx.Trays.Forget(session);
            await tray.Stream!.DisposeAsync();
        }
    }

    private async Task HandleAsync(TrayConnection tray, object message, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        switch (message)
        {
            case HelloMessage hello:
                OnSession(tray, hello.SessionActive, hello.Locked, now);
                break;
            case SessionMessage session:
                OnSession(tray, session.SessionActive, session.Locked, now);
                break;
            case ConnectMessage connect:
                await SendAsync(tray, await ConnectAsync(connect.Code, now, ct));
                break;
            case RetryMessage:
                ctx.HeartbeatNow();
                break;
            case ConfirmationShownMessage:
                ctx.Status.OnConfirmationShown();
                break;
            case UnlockRequestMessage unlock:
                await SendAsync(tray, ctx.Unlocks.TryUnlock(unlock.Code, now, ctx.Awake(), ctx.ChildAtConsole()));
                break;
            case DiagnosticsRequestMessage:
                await SendAsync(tray, new DiagnosticsReportMessage(AppVersion.Current, RuntimeInformation.OSDescription,
                    ctx.Pairing.Current()?.DeviceId.ToString(), logRing.Snapshot()));
                break;
            case AccountsRequestMessage:
                await SendAsync(tray, OperatingSystem.IsWindows()
                    ? new AccountsMessage(true, [.. WindowsAccountsProbe.List().Select(a => new AccountOption(a.Sid, a.Name, a.Administrator))])
                    : new AccountsMessage(false, []));
                break;
            case ChooseAccountMessage choose:
                await SendAsync(tray, await ChooseAccountAsync(choose.Sid, ct));
                break;
        }
    }

    // A session newly reported unlocked is a login; logins piling up while locked are a lock loop.
    private void OnSession(TrayConnection tray, bool sessionActive, bool locked, DateTimeOffset now)
    {
        if (tray.SessionId is not { } session || !ctx.Trays.Record(session, sessionActive, locked, now)) return;
        bool loop;
        lock (ctx.Policy) loop = ctx.Policy.RecordLogin(now, ctx.Settings.Read().Config);
        if (loop) events.Report(new AgentEvent("LOCK_LOOP", now));
    }

    private async Task<ConnectResultMessage> ConnectAsync(string code, DateTimeOffset now, CancellationToken ct)
    {
        lock (ctx.ConnectThrottle)
        {
            if (!ctx.ConnectThrottle.TryRecord(now)) return new ConnectResultMessage(false, "TOO_MANY_ATTEMPTS");
        }
        ctx.Status.SetConnecting(true);
        try
        {
            var device = await ctx.Pairing.PairWithTokenAsync(code, ctx.Machine(), ct);
            ctx.Status.OnPaired(device.ChildName!, now);
            AgentErrorReporting.SetDeviceId(device.DeviceId);
            log.LogInformation("paired from a code as {DeviceId}", device.DeviceId);
            ctx.HeartbeatNow();
            return new ConnectResultMessage(true);
        }
        catch (PairingRejectedException ex)
        {
            return new ConnectResultMessage(false, ex.Reason);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            log.LogWarning("pairing from a code failed: {Message}", ex.Message);
            return new ConnectResultMessage(false, "NETWORK_ERROR");
        }
        finally
        {
            ctx.Status.SetConnecting(false);
        }
    }

    private async Task<ChooseAccountResultMessage> ChooseAccountAsync(string sid, CancellationToken ct)
    {
        if (ctx.Pairing.Current() is not { } device) return new ChooseAccountResultMessage(false, "NOT_PAIRED");
        try
        {
            var chosen = await ctx.Api.SetChildAccountAsync(device, new ChildAccountRequest(sid), ct);
            ctx.Status.OnChildAccountChosen(chosen.AccountName);
            return new ChooseAccountResultMessage(true, null, chosen.AccountName);
        }
        catch (PairingRejectedException ex)
        {
            return new ChooseAccountResultMessage(false, ex.Reason);
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            return new ChooseAccountResultMessage(false, "NETWORK_ERROR");
        }
    }

    private void Broadcast(object message, Func<TrayConnection, bool> to)
    {
        foreach (var tray in _trays.Values.Where(to)) _ = SendAsync(tray, message);
    }

    private static async Task SendAsync(TrayConnection tray, object message)
    {
        var bytes = Utf8.GetBytes(IpcCodec.Encode(message) + "\n");
        await tray.WriteLock.WaitAsync();
        try
        {
            await tray.Stream!.WriteAsync(bytes);
            await tray.Stream.FlushAsync();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The tray went away; its reader ends the connection.
        }
        finally
        {
            tray.WriteLock.Release();
        }
    }
}
