namespace ScreenTimeLimit.Core;

/// <summary>Where the unlock keys go. Implemented
/// by <see cref="FileUnlockKeyStore"/>, which owns every key this device holds;
/// the agent never writes keys anywhere else — it only emits what it has
/// for each known child after a successful key fetch.</summary>
public interface IUnlockKeySink
{
    /// <summary>Emit one batch: <paramref name="add"/> is every current child→key mapping
    /// as one replacement SET (empty dictionary = clear all); <paramref name="remove"/>
    /// is every child whose key the heartbeat revoked. Centralised here
    /// (rather than scattered across the pairing, unpair, and refresh call sites) so the
    /// payload sent is always a snapshot of the truth, never a stale partial delta.</summary>
    void Apply(
        IReadOnlyDictionary<Guid, byte[]> add,
        IReadOnlyCollection<Guid> remove);

    /// <summary>Emit the empty set — unpair / sign-out.</summary>
    void Clear();
}
