using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Core;

/// <summary>
/// Brings the keys this device holds in line with what the heartbeat grants and revokes.
/// </summary>
public sealed class UnlockKeySync
{
    private readonly IUnlockKeyStore _keys;
    private readonly IUnlockKeySink _sink;

    public UnlockKeySync(IUnlockKeyStore keys, IUnlockKeySink sink)
    {
        _keys = keys;
        _sink = sink;
    }

    /// <summary>A fingerprint is enough to identify a key in the console's own audit record.
    /// The key itself crosses the wire once and is never logged, echoed, or stored beside a name.</summary>
    public static string Fingerprint(byte[] key) =>
        Convert.ToHexString(SHA256.HashData(key)[..8]).ToLowerInvariant();

    /// <summary>What to report back at the next heartbeat.</summary>
    public IReadOnlyList<HeldUnlockKey> Held() =>
        [.. _keys.All().Select(k => new HeldUnlockKey(k.Key, Fingerprint(k.Value)))];

    /// <summary>Apply what the heartbeat handed down. Malformed entries are dropped one at a
    /// time: one bad line never strands the rest.</summary>
    public void Apply(IReadOnlyList<UnlockKeyGrant> granted, IReadOnlyList<Guid> revoked)
    {
        // Keyed by child, so when one heartbeat carries two grants for the same child the later
        // one wins.
        var add = new Dictionary<Guid, byte[]>();

        // A null list counts as empty, so a heartbeat missing either field still applies the
        // other.
        foreach (var grant in granted ?? [])
        {
            var key = FileUnlockKeyStore.Parse(grant.Key ?? string.Empty);
            // A key Parse rejects drops only this grant; the loop carries on with the rest.
            if (key is not null)
            {
                add[grant.ChildId] = key;
            }
        }

        var remove = revoked ?? [];
        // With nothing to add or remove the sink is never called.
        if (add.Count == 0 && remove.Count == 0)
        {
            return;
        }

        _sink.Apply(add, remove);
    }
}
