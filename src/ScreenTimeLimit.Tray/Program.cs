using Microsoft.Win32;
using Sentry;
using System.Windows.Forms;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Tray.Ui;

namespace ScreenTimeLimit.Tray;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class Program
{
    private const string ShowArg = "--show";

    private static readonly string LogPath = Path.Combine(Path.GetTempPath(), "ScreenTimeLimit.Tray.log");

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);
    /// <summary>
    /// ASFW_ANY: any process may take the foreground, since the running instance's process id is
    /// not known here.
    /// </summary>
    private const int AsfwAny = -1;

    [STAThread]
    private static int Main(string[] args)
    {
        // Simulation modes are dev-only and skip the single-instance check below.
        if (args.Length >= 2 && args[0] is "--sim" or "--shots" or "--selftest" or "--overlay-shots" or "--unlock-shots")
            return RunSimulated(args);

        var showWindow = args.Contains(ShowArg);
        var suffix = Environment.GetEnvironmentVariable("SCREENTIMELIMIT_PIPE");
        var name = @"Local\ScreenTimeLimit.Tray" + (string.IsNullOrEmpty(suffix) ? "" : "." + suffix);
        var showSignal = name + ".Show";
        // Initial ownership plus the out flag makes this the single-instance check. The using
        // keeps the mutex held until Main returns. The env suffix lets separately named instances
        // run side by side in one session.
        using var mutex = new Mutex(true, name, out var created);
        if (!created)
        {
            // Let the running instance take the foreground, then tell it to present its window.
            if (showWindow) { AllowSetForegroundWindow(AsfwAny); ShowWindowSignal.Signal(showSignal); }
            return 0;
        }

        // Disposed when Main returns, after the message loop ends.
        using var sentry = StartErrorReporting();
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("unhandled", e.ExceptionObject as Exception);
        Application.ThreadException += (_, e) => Log("thread", e.Exception);
        // Sends UI-thread exceptions to ThreadException instead of the default dialog. It has to
        // run before any window is created.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

        ApplicationConfiguration.Initialize();
        try
        {
            Application.Run(new TrayContext(showSignal, showWindow));
        }
        catch (Exception ex)
        {
            // Message-loop and first-paint exceptions bypass both handlers above and would
            // otherwise leave no trace of why the tray died.
            Log("run", ex);
            // Rethrown so the process still exits as failed after logging.
            throw;
        }
        return 0;
    }

    // Same agent-side Sentry project as the service; init trouble must never keep the tray from
    // starting.
    private static IDisposable StartErrorReporting()
    {
        try
        {
            var dir = AppContext.BaseDirectory;
            var cache = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ScreenTimeLimit", "sentry-cache");
            return SentrySdk.Init(o =>
                AgentErrorReporting.Configure(o, AgentErrorReporting.LoadDsn(dir), AgentErrorReporting.LoadEnvironment(dir),
                    AppVersion.Current, cache));
        }
        catch (Exception ex)
        {
            // Log skips Sentry for this kind, so it cannot re-enter the failed Init call.
            Log("sentry-init", ex);
            return new NoopDisposable();
        }
    }

    private sealed class NoopDisposable : IDisposable
    {
        public void Dispose() { }
    }

    // Dev-only modes: render the real MainForm against a simulated agent, or run one of the
    // screenshot and self-test harnesses.
    private static int RunSimulated(string[] args)
    {
        ApplicationConfiguration.Initialize();
        var links = AgentLinks.Defaults;
        switch (args[0])
        {
            case "--sim":
                var backend = new SimBackend(DateTimeOffset.UtcNow);
                backend.Load(args[1]);
                Application.Run(new MainForm(backend, links, null));
                return 0;
            case "--shots":
                return RunSync(LayoutVerifier.RunAllAsync(args[1], args.Length > 2 ? args[2] : null));
            case "--overlay-shots":
                return RunSync(OverlayShots.RunAsync(args[1]));
            case "--unlock-shots":
                return RunSync(UnlockShots.RunAsync(args[1]));
            default:
                // Only "--selftest" reaches here; Main admits no other mode.
                return RunSync(SelfTest.RunAsync(args[1]));
        }
    }

    // Run a task on a WinForms synchronization context, pumping messages (sleeping a few ms between
    // passes instead of busy-waiting) until it completes.
    private static int RunSync(Task<int> work)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Stays 1 when work throws, so a failed harness exits nonzero.
        var result = 1;
        var done = false;
        // Scheduled on the WinForms context so the harness starts and resumes on this UI thread.
        Task.Factory.StartNew(async () =>
        {
            try { result = await work; }
            catch (Exception ex) { Console.Error.WriteLine(ex); }
            finally { done = true; }
        }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.FromCurrentSynchronizationContext());
        // DoEvents must pump here: every await continuation in work is posted back to this thread
        // and would never run otherwise.
        while (!done) { Application.DoEvents(); Thread.Sleep(10); }
        return result;
    }

    internal static void Log(string kind, Exception? ex)
    {
        try { File.AppendAllText(LogPath, $"{DateTimeOffset.Now:o} [{kind}] {ex}\n\n"); }
        catch (IOException) { }  // a broken log must not compound whatever actually failed
        // "sentry-init" stays local: reporting it through Sentry would go back through the very
        // SDK whose initialisation just failed.
        if (ex is not null && kind != "sentry-init")
        {
            SentrySdk.CaptureException(ex);
            // Bounded flush, because the process may be terminating right after this call.
            SentrySdk.Flush(TimeSpan.FromSeconds(2));
        }
    }
}
