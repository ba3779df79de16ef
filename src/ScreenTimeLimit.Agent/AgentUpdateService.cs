using System.Security.Cryptography;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// Self-update: an offer newer than this build is downloaded into the update folder, its
/// size and SHA-256 checked, and handed to the installer once no other installation runs. A Store
/// install never updates itself, nor does one with self-update off, nor one offered over plain http
/// unless that is allowed.
/// </summary>
public sealed class AgentUpdateService
{
    private static readonly TimeSpan BusyPoll = TimeSpan.FromSeconds(5);

    private readonly AgentOptions _options;
    private readonly IHttpClientFactory _http;
    private readonly ILogger _log;
    private readonly IUpdateInstaller? _installer;
    private readonly InstallChannel _channel;
    private readonly SemaphoreSlim _offered = new(0);
    private readonly object _gate = new();
    private UpdateOffer? _pending;
    private string? _lastOffered;

    public AgentUpdateService(IOptions<AgentOptions> options, IHttpClientFactory http, ILogger<AgentUpdateService> log)
        : this(options.Value, http, log,
            OperatingSystem.IsWindows() ? new MsiUpdateInstaller(log, options.Value.UpdateDirectory) : null,
            InstallChannelProbe.Detect())
    {
    }

    internal AgentUpdateService(AgentOptions options, IHttpClientFactory http, ILogger log, IUpdateInstaller? installer, InstallChannel channel)
    {
        _options = options;
        _http = http;
        _log = log;
        _installer = installer;
        _channel = channel;
    }

    /// <summary>The heartbeat's offer; each version is taken up once.</summary>
    public void Offer(UpdateOffer? offer)
    {
        if (offer is null) return;
        lock (_gate)
        {
            if (offer.Version == _lastOffered) return;
            _lastOffered = offer.Version;
            _pending = offer;
        }
        _offered.Release();
    }

    public async Task<UpdateOffer> NextOfferAsync(CancellationToken ct)
    {
        while (true)
        {
            await _offered.WaitAsync(ct);
            lock (_gate)
            {
                if (_pending is { } offer)
                {
                    _pending = null;
                    return offer;
                }
            }
        }
    }

    public async Task<UpdateOutcome> ApplyAsync(UpdateOffer offer, CancellationToken ct)
    {
        if (_channel == InstallChannel.Store || !_options.SelfUpdateEnabled || !IsNewer(offer.Version, AppVersion.Current))
        {
            return UpdateOutcome.None;
        }
        var uri = new Uri(offer.Url);
        if (uri.Scheme == Uri.UriSchemeHttp && !_options.AllowHttpUpdates)
        {
            _log.LogWarning("self-update: {Version} refused, offered over http", offer.Version);
            return UpdateOutcome.None;
        }

        Directory.CreateDirectory(_options.UpdateDirectory);
        var path = Path.Combine(_options.UpdateDirectory, $"ScreenTimeLimit-{offer.Version}.msi");
        await using (var file = File.Create(path))
        await using (var download = await _http.CreateClient(RemoteApiClient.ClientName).GetStreamAsync(uri, ct))
        {
            await download.CopyToAsync(file, ct);
        }
        if (new FileInfo(path).Length != offer.SizeBytes || !Sha256Matches(path, offer.Sha256))
        {
            _log.LogWarning("self-update: {Version} failed its size or SHA-256 check", offer.Version);
            File.Delete(path);
            return UpdateOutcome.Failed;
        }
        if (_installer is null)
        {
            _log.LogInformation("self-update: {Version} verified; no installer on this platform", offer.Version);
            return UpdateOutcome.None;
        }

        while (InstallerActivity.IsBusy())
        {
            await Task.Delay(BusyPoll, ct);
            lock (_gate)
            {
                if (_pending is not null) return UpdateOutcome.Superseded;
            }
        }
        var exitCode = await _installer.InstallAsync(path, ct);
        // 3010: installed, a restart completes it.
        return exitCode is 0 or 3010 ? UpdateOutcome.Succeeded : UpdateOutcome.Failed;
    }

    private static bool IsNewer(string offered, string current) =>
        Version.TryParse(offered, out var a) && Version.TryParse(current, out var b) && a > b;

    private static bool Sha256Matches(string path, string expected)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Takes up the heartbeat's update offers one at a time.</summary>
public sealed class AgentUpdateLoopService(AgentUpdateService updates, ILogger<AgentUpdateLoopService> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var offer = await updates.NextOfferAsync(stoppingToken);
            try
            {
                log.LogInformation("self-update: {Version} -> {Outcome}", offer.Version, await updates.ApplyAsync(offer, stoppingToken));
            }
            // A download that times out, or an installer that throws, fails this offer, not the loop.
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                log.LogWarning(ex, "self-update: {Version} could not be fetched or installed", offer.Version);
            }
        }
    }
}
