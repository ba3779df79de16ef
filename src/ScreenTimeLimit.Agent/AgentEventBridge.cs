using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// Account-security events on their way to the parent: queued on disk (so a restart or an offline
/// spell loses none) and flushed to the portal with the heartbeat.
/// </summary>
public sealed class AgentEventBridge(IOptions<AgentOptions> options, ILogger<AgentEventBridge> log)
{
    private readonly EventQueue _queue = new(options.Value.EventQueuePath);

    public void Report(AgentEvent e)
    {
        log.LogInformation("event {Kind}", e.Kind);
        _queue.Enqueue(e);
    }

    public Task FlushAsync(RemoteApiClient api, DeviceIdentity device, CancellationToken ct) =>
        _queue.FlushAsync((events, token) => api.SendEventsAsync(device, new EventsRequest(events), token), ct);
}
