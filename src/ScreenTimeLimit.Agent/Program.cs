/*
 * Builds the agent's Windows service host: binds options, registers hosted services and
 * singletons, attaches the ring-and-file log provider and Sentry reporting, then runs until the
 * host stops.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ScreenTimeLimit.Agent;
using ScreenTimeLimit.Core;

var builder = Host.CreateApplicationBuilder(args);
var section = builder.Configuration.GetSection(AgentOptions.Section);
builder.Services.Configure<AgentOptions>(section);
// Read straight from configuration because the log provider is built before dependency injection
// can supply options; falls back to the class default.
var stateDirectory = section[nameof(AgentOptions.StateDirectory)] ?? new AgentOptions().StateDirectory;

// The named client gets a 20-minute timeout instead of the default.
builder.Services.AddHttpClient(RemoteApiClient.ClientName, c => c.Timeout = TimeSpan.FromMinutes(20));
builder.Services.AddHostedService<EnforcementService>();
builder.Services.AddHostedService<NamedPipeServer>();
builder.Services.AddHostedService<HeartbeatService>();
builder.Services.AddSingleton<UnlockManager>();
builder.Services.AddSingleton<AgentUpdateService>();
builder.Services.AddHostedService<AgentUpdateLoopService>();
builder.Services.AddSingleton<AgentContext>();
// The ring the tray's diagnostics report reads, filled by the provider that also writes agent.log.
var logRing = new LogRingBuffer(200);
builder.Services.AddSingleton(logRing);
// A throwaway AgentOptions is created only to derive the log file path from the same state
// directory.
builder.Logging.AddProvider(new AgentLogProvider(logRing, new AgentOptions { StateDirectory = stateDirectory }.LogFilePath));
builder.Services.AddSingleton<AgentEventBridge>();

builder.Services.AddWindowsService(o => o.ServiceName = "ScreenTimeLimit.Agent");

// Crash reporting: errors are sent as events, warnings are kept as breadcrumbs.
var installDirectory = AppContext.BaseDirectory;
builder.Logging.AddSentry(o =>
{
    AgentErrorReporting.Configure(
        o,
        AgentErrorReporting.LoadDsn(installDirectory),
        AgentErrorReporting.LoadEnvironment(installDirectory),
        AppVersion.Current,
        Path.Combine(stateDirectory, "sentry-cache"));
    o.MinimumEventLevel = LogLevel.Error;
    o.MinimumBreadcrumbLevel = LogLevel.Warning;
});

var host = builder.Build();
host.Run();
