using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

public sealed class PairingRejectedException(string reason) : Exception(reason)
{
    public string Reason { get; } = reason;
}

public sealed class PairingUnavailableException(string message) : Exception(message) { }

/// <summary>
/// First-run pairing flow. The service holds no identity of its own until paired — the
/// installation token is exchanged for a device identity, which is stored, and the token is
/// then consumed. Throws PairingUnavailableException when no installation token is available.
/// Idempotent: a second call returns the existing identity without hitting the network.
/// </summary>
public sealed class PairingService(
    IDeviceIdentityStore store,
    IInstallationTokenSource tokens,
    IPairingApi api,
    IUnlockKeySink? unlockKeys = null)
{
    public DeviceIdentity? Current() => store.Load();

    public async Task<DeviceIdentity?> EnsurePairedAsync(MachineInfo machine, CancellationToken ct)
    {
        var existing = store.Load();
        // A stored identity wins even when a token is present; DiscardIdentityForFreshInstall is
        // what clears it first.
        if (existing is not null) return existing;   // already paired: never burn the token again

        var token = tokens.Read();
        // A missing, empty or whitespace-only token is treated the same: pairing cannot start.
        if (string.IsNullOrWhiteSpace(token)) throw new PairingUnavailableException("no installation token available");

        return await PairWithTokenAsync(token, machine, ct);
    }

    /// <summary>
    /// A token present while an identity exists marks a fresh install: the stored identity and
    /// unlock key are discarded, so the token is consumed by the next EnsurePairedAsync.
    /// Returns whether anything was discarded.
    /// </summary>
    public bool DiscardIdentityForFreshInstall()
    {
        // Both parts are needed. With no token this is not a fresh install, and with no identity
        // there is nothing to discard.
        if (string.IsNullOrWhiteSpace(tokens.Read()) || store.Load() is null) return false;
        store.Clear();
        unlockKeys?.Clear();
        return true;
    }

    /// <summary>
    /// Drops the stored identity; the next EnsurePairedAsync pairs fresh with an installation token.
    /// </summary>
    public void ForgetIdentity() => store.Clear();

    /// Best-effort: a locked-down ACL just leaves a same-secret token (idempotent pair).
    private void Burn()
    {
        try { tokens.Consume(); }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
    }

    /// <summary>Pairs with an installation token or a code the tray sends. Either way the stored
    /// identity consumes the installation token, or a later start would take it for a fresh install.</summary>
    public async Task<DeviceIdentity> PairWithTokenAsync(string token, MachineInfo machine, CancellationToken ct)
    {
        // The token is trimmed because it can come from a file or from the tray with stray
        // whitespace or a newline.
        var response = await api.PairAsync(new PairRequest(token.Trim(), machine), ct);
        var identity = new DeviceIdentity(response.DeviceId, response.DeviceSecret, response.ChildName);
        // Save comes before Burn. If the request or the save throws, the token survives for a
        // retry. Burning first would lose both the token and the identity.
        store.Save(identity);
        Burn();
        return identity;
    }
}
