/*
 * Tests the agent's classes in the test process against a stub process, with no agent process
 * running. One test pairs and sends heartbeats through RemoteApiClient to check request signing
 * and how a 401 is classified. The other feeds update offers to AgentUpdateService and its loop,
 * with a recording installer in place of msiexec.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ScreenTimeLimit.Agent;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Tests;

/// <summary>The rules the agent's jobs rest on, through its own classes against the stub.</summary>
public sealed class AgentRulesTests
{
    /// <summary>
    /// A real IHttpClientFactory from a bare service collection, shared by the tests, so the
    /// agent's classes can be built without a host.
    /// </summary>
    private static readonly IHttpClientFactory Http = new ServiceCollection().AddHttpClient().BuildServiceProvider()
        .GetRequiredService<IHttpClientFactory>();

    /// <summary>
    /// A heartbeat for the given device, stamped with the current time.
    /// </summary>
    private static HeartbeatRequest Beat(Guid device) =>
        new(device, true, 0, DateTimeOffset.UtcNow, 10, false, AppVersion.Current, null);

    [Fact]
    public async Task DeviceCallsAreSigned_AWrongSecretIsRefusedWith401_WhichReadsAsAuthRejected()
    {
        await using var run = new AgentRun();
        // Only the stub runs; the agent's API client is called directly.
        run.StartStub();
        var api = new RemoteApiClient(Http, Options.Create(new AgentOptions { ApiBaseUrl = run.StubUrl }));
        var machine = new MachineInfo("pc", "os", AppVersion.Current, "UTC");
        // The token is one of the stub's codes, so the answer carries a new device id and secret.
        var paired = await api.PairAsync(new PairRequest(AgentRun.Token, machine), default);

        var good = await api.HeartbeatAsync(new DeviceIdentity(paired.DeviceId, paired.DeviceSecret), Beat(paired.DeviceId), default);
        // The stub recomputes the HMAC with the stored secret, so a different secret gives a
        // mismatch, a 401, and an HttpRequestException here.
        var forged = await Assert.ThrowsAsync<HttpRequestException>(() =>
            api.HeartbeatAsync(new DeviceIdentity(paired.DeviceId, "not-the-secret"), Beat(paired.DeviceId), default));

        // The client hands back the stub's verdict as sent, in lower case.
        Assert.Equal("allowed", good.Verdict);
        // With the internet reported up, a 401 is classified as a rejected authentication.
        Assert.Equal(ErrorCodes.AuthRejected, ConnectionClassifier.Classify(forged, LinkStatus.Ok));
    }

    /// <summary>
    /// Records the package contents it is asked to install. A set Throws is thrown once and
    /// cleared, so the call after it installs.
    /// </summary>
    private sealed class RecordingInstaller : IUpdateInstaller
    {
        public List<string> Installed { get; } = [];
        public Exception? Throws { get; set; }

        public Task<int> InstallAsync(string msiPath, CancellationToken ct)
        {
            if (Throws is { } ex)
            {
                Throws = null;
                throw ex;
            }
            Installed.Add(File.ReadAllText(msiPath));
            return Task.FromResult(0);
        }
    }

    [Fact]
    public async Task AnUpdate_IsInstalledOnlyWhenNewer_Verified_AndAllowedForItsChannelAndScheme()
    {
        await using var run = new AgentRun();
        run.StartStub();
        File.WriteAllText(Path.Combine(run.Dir, "next.msi"), "the next build");
        var bytes = File.ReadAllBytes(Path.Combine(run.Dir, "next.msi"));
        // Built as the stub builds an offer: the hex SHA-256 and byte length of the served file.
        var offer = new UpdateOffer("99.0.0", $"{run.StubUrl}/files/next.msi", Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length);
        var installer = new RecordingInstaller();
        // Each call makes a new service over the same state folder and the same installer, so
        // installs add up across calls.
        AgentUpdateService Updates(bool allowHttp = true, InstallChannel channel = InstallChannel.Msi) => new(
            new AgentOptions { StateDirectory = run.StateDir, AllowHttpUpdates = allowHttp }, Http, NullLogger.Instance, installer, channel);

        // HTTP not allowed, the Store channel and an older version each give None; a wrong hash or
        // a wrong size gives Failed; none of them reaches the installer.
        Assert.Equal(UpdateOutcome.None, await Updates(allowHttp: false).ApplyAsync(offer, default));
        Assert.Equal(UpdateOutcome.None, await Updates(channel: InstallChannel.Store).ApplyAsync(offer, default));
        Assert.Equal(UpdateOutcome.None, await Updates().ApplyAsync(offer with { Version = "0.0.1" }, default));
        Assert.Equal(UpdateOutcome.Failed, await Updates().ApplyAsync(offer with { Sha256 = new string('0', 64) }, default));
        Assert.Equal(UpdateOutcome.Failed, await Updates().ApplyAsync(offer with { SizeBytes = 1 }, default));
        Assert.Empty(installer.Installed);

        Assert.Equal(UpdateOutcome.Succeeded, await Updates().ApplyAsync(offer, default));
        Assert.Equal(["the next build"], installer.Installed);

        // An installer that throws (msiexec did not start) leaves the loop taking up the next offer.
        var updates = Updates();
        using var loop = new AgentUpdateLoopService(updates, NullLogger<AgentUpdateLoopService>.Instance);
        await loop.StartAsync(default);
        // The next install throws once; the loop is expected to survive it.
        installer.Throws = new InvalidOperationException("msiexec did not start");
        updates.Offer(offer with { Version = "99.0.1" });
        // Throws going back to null shows the installer was called for 99.0.1, which recorded
        // nothing.
        for (var waited = 0; installer.Throws is not null && waited < 10_000; waited += 100) await Task.Delay(100);
        updates.Offer(offer with { Version = "99.0.2" });
        for (var waited = 0; installer.Installed.Count < 2 && waited < 10_000; waited += 100) await Task.Delay(100);
        await loop.StopAsync(default);
        // The first entry is from the direct ApplyAsync above and the second is from 99.0.2, so
        // the loop went on after the throw.
        Assert.Equal(["the next build", "the next build"], installer.Installed);
    }
}
