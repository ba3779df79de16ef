/*
 * Runs the stub and the agent as separate dotnet processes, each run with its own free port,
 * temporary folder and pipe name. A test steers the portal by rewriting the policy file, because
 * the stub rereads it on each call. WaitFor and Ask poll the agent's messages, optionally skipping
 * the first since of them. Start must follow construction. Disposal cancels the pipe, kills both
 * process trees and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Tests;

/// <summary>
/// The portal stub and the agent as processes on loopback, with Core's PipeClient where the tray
/// sits: every message the agent sends is kept for the test to wait on.
/// </summary>
public sealed class AgentRun : IAsyncDisposable
{
    /// <summary>
    /// Must equal the childId in the stub's sample policy.json, because the stub's unlock-code
    /// route answers 404 for any other id.
    /// </summary>
    public static readonly Guid ChildId = Guid.Parse("5b0a7c2e-3f4d-4e8a-9c61-2d7f0b1e9a43");
    /// <summary>
    /// Both Code and Token are given to the stub as Stub:Codes, so either one pairs.
    /// </summary>
    public const string Code = "K7P4MX";
    public const string Token = "install-token-1";

    /// <summary>
    /// Found once from the test binaries' folder.
    /// </summary>
    private static readonly string Root = FindRoot();
    /// <summary>
    /// Picks the build folder for the stub and agent dlls to match the configuration the tests were
    /// built in.
    /// </summary>
    private static readonly string Configuration = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";

    /// <summary>
    /// The Received event comes from the pipe's thread, so every access to this list holds a lock
    /// on it.
    /// </summary>
    private readonly List<object> _received = [];
    private readonly CancellationTokenSource _cts = new();
    private readonly PipeClient _pipe;
    private Process? _stub;
    private Process? _agent;

    public string Dir { get; } = Directory.CreateTempSubdirectory("stl-run-").FullName;
    public string StateDir => Path.Combine(Dir, "state");
    public string PolicyPath => Path.Combine(Dir, "policy.json");
    public int StubPort { get; } = FreePort();
    public string StubUrl => $"http://127.0.0.1:{StubPort}";
    public string PipeName { get; } = "stl-test-" + Guid.NewGuid().ToString("N")[..8];
    /// <summary>
    /// Filled from the stub process's output thread under a lock on the list.
    /// </summary>
    public List<string> StubLog { get; } = [];
    public HttpClient Http { get; } = new();

    public bool StubLogContains(string text) { lock (StubLog) return StubLog.Any(l => l.Contains(text)); }

    public AgentRun()
    {
        Directory.CreateDirectory(StateDir);
        // Writes a policy before the stub starts, since the stub reads the file on each request.
        WritePolicy(p => { });
        _pipe = new PipeClient(PipeName);
        _pipe.Received += m => { lock (_received) _received.Add(m); };
        // The hello goes out on every connect, so an agent started again by RestartAgent hears
        // from the tray too.
        _pipe.Connected += () => { AgentConnected = true; _ = _pipe.SendAsync(new HelloMessage(true, false)); };
        _pipe.Disconnected += () => AgentConnected = false;
    }

    /// <summary>Rewrites the policy from the stub's sample, changed by <paramref name="change"/>.</summary>
    public void WritePolicy(Action<JsonObject> change)
    {
        // Each call starts again from the sample, so changes made by earlier calls are dropped.
        var policy = JsonNode.Parse(File.ReadAllText(Path.Combine(Root, "stubs/PortalStub/policy.json")))!.AsObject();
        // With no allowed hours, the stub's start and end are null and its hour checks compare
        // false, so only the manual block and the daily limit decide.
        policy["timezone"] = "UTC";
        policy["allowedHours"] = null;
        change(policy);
        File.WriteAllText(PolicyPath, policy.ToJsonString());
    }

    /// <summary>Starts the stub and waits until it answers.</summary>
    public void StartStub()
    {
        // The stub and the agent must already be built in the same configuration as the tests.
        _stub = Start(Path.Combine(Root, "stubs/PortalStub/bin", Configuration, "net10.0/PortalStub.dll"),
            $"--urls {StubUrl} --Stub:PolicyFile={PolicyPath} --Stub:Codes={Code},{Token}", StubLog);
        // Up to 200 tries 50 ms apart, about 10 s; any HTTP answer, even a 404 on the root, means
        // the stub listens, and after the last try the exception reaches the test.
        for (var tries = 0; ; tries++)
        {
            try
            {
                Http.GetAsync(StubUrl).GetAwaiter().GetResult().Dispose();
                return;
            }
            catch (HttpRequestException) when (tries < 200)
            {
                Thread.Sleep(50);
            }
        }
    }

    public void StopStub() => Stop(_stub);

    /// <summary>Starts the agent (and, unless asked not to, the stub) and connects the pipe.</summary>
    public AgentRun Start(bool stub = true, int heartbeatSeconds = 1, string? internetProbeUrl = null, string extraArgs = "")
    {
        if (stub) StartStub();
        // Kept in a field so RestartAgent starts the new agent with the same arguments; the probe
        // defaults to the stub's URL, and PairRetrySeconds=1 makes failed pairings retry quickly.
        _agentArgs = $"--ScreenTimeLimit:ApiBaseUrl={StubUrl} --ScreenTimeLimit:StateDirectory={StateDir} --ScreenTimeLimit:PipeName={PipeName} " +
            $"--ScreenTimeLimit:HeartbeatSeconds={heartbeatSeconds} --ScreenTimeLimit:PairRetrySeconds=1 " +
            $"--ScreenTimeLimit:InternetProbeUrl={internetProbeUrl ?? StubUrl} {extraArgs}";
        StartAgent();
        // Not awaited; the pipe client runs until DisposeAsync cancels the token.
        _ = _pipe.RunAsync(_cts.Token);
        return this;
    }

    private string _agentArgs = "";

    private void StartAgent() =>
        _agent = Start(Path.Combine(Root, "src/ScreenTimeLimit.Agent/bin", Configuration, "net10.0/ScreenTimeLimit.Agent.dll"), _agentArgs, null);

    public void StopAgent() => Stop(_agent);

    /// <summary>Stops the agent and starts it again on the same state folder; the pipe client reconnects.</summary>
    public void RestartAgent()
    {
        StopAgent();
        StartAgent();
    }

    public Task SendAsync(object message) => _pipe.SendAsync(message);

    /// <summary>The first message of type <typeparamref name="T"/> received after <paramref name="since"/>
    /// messages that matches, waiting up to 20 s.</summary>
    public async Task<T> WaitFor<T>(Func<T, bool>? match = null, int since = 0)
    {
        for (var waited = 0; waited < 20_000; waited += 50)
        {
            lock (_received)
            {
                // A null match takes the first message of the type after the skipped ones.
                if (_received.Skip(since).OfType<T>().FirstOrDefault(m => match?.Invoke(m) ?? true) is { } found) return found;
            }
            await Task.Delay(50);
        }
        // The timeout message names the last state seen.
        lock (_received) throw new TimeoutException($"no {typeof(T).Name} came; last: {_received.OfType<StateMessage>().LastOrDefault()}");
    }

    /// <summary>Whether the pipe client holds a connection to the agent, as the tray tells a running service.</summary>
    public bool AgentConnected { get; private set; }

    public int Count { get { lock (_received) return _received.Count; } }

    /// <summary>The last state the agent sent.</summary>
    public StateMessage? State { get { lock (_received) return _received.OfType<StateMessage>().LastOrDefault(); } }

    /// <summary>Sends <paramref name="request"/> and waits for the answer of type <typeparamref name="T"/>.</summary>
    public async Task<T> Ask<T>(object request)
    {
        // Count is read before sending, so an earlier answer of the same type is not taken for
        // this one.
        var since = Count;
        await SendAsync(request);
        return await WaitFor<T>(since: since);
    }

    public async Task<string> UnlockCodeAsync(int minutes)
    {
        var answer = await Http.GetStringAsync($"{StubUrl}/children/{ChildId}/unlock-code?minutes={minutes}");
        return JsonDocument.Parse(answer).RootElement.GetProperty("code").GetString()!;
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        StopAgent();
        StopStub();
        Http.Dispose();
        // A short pause lets the killed processes let go of their files; if the delete still fails
        // with an IOException, the folder is left behind.
        await Task.Delay(100);
        try { Directory.Delete(Dir, recursive: true); } catch (IOException) { }
    }

    private static Process Start(string dll, string args, List<string>? log)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
            {
                WorkingDirectory = Path.GetDirectoryName(dll)!,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            },
        };
        // Only the stub passes a log; the agent's output is read and dropped.
        process.OutputDataReceived += (_, e) => { if (e.Data is { } line && log is not null) lock (log) log.Add(line); };
        // Standard error is read and discarded so the child's redirected stream is drained.
        process.ErrorDataReceived += (_, _) => { };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static void Stop(Process? process)
    {
        if (process is null || process.HasExited) return;
        // Kills the dotnet host with any child processes, then waits up to 5 s.
        process.Kill(entireProcessTree: true);
        process.WaitForExit(5_000);
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is released at once so the stub can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    internal static string FindRoot()
    {
        // Walks up from the test binaries until a folder holds ScreenTimeLimit.sln; if none does,
        // reaching the top leaves a null parent and throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ScreenTimeLimit.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }
}
