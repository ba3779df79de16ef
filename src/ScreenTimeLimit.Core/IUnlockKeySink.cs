namespace ScreenTimeLimit.Core;

/// <summary>Holder push channel (internal/contract.md §2.6 — normative). Implemented
/// by the Holder Plugin runtime (Unit 6) which owns every Holder credential;
/// the daemon never embeds Holder connection/auth logic — it only emits what it has
/// for each known child after a successful key fetch.</summary>
public interface IUnlockKeySink
{
    /// <summary>Emit one batch: <paramref name="add"/> is every current child→key mapping
    /// as one replacement SET (empty dictionary = clear all); <paramref name="remove"/>
    /// is reserved for future per-child revocation, always empty in v1. Centralised here
    /// (rather than scattered across the pairing, unpair, and refresh call sites) so the
    /// payload sent is always a snapshot of the truth, never a stale partial delta.</summary>
    void Apply(
        IReadOnlyDictionary<Guid, byte[]> add,
        IReadOnlyCollection<Guid> remove);

    /// <summary>Emit the empty set — unpair / sign-out (internal/contract.md §2.6).</summary>
    void Clear();
}
