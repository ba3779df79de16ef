namespace ScreenTimeLimit.Core;

/// <summary>Local-only device identity storage:
/// the machine-bound DPAPI-LocalMachine storage, stored in ProgramData with explicit
/// machine-wide NTFS DACLs — never roaming or exportable.</summary>
public interface IDeviceIdentityStore
{
    /// <summary>Missing, unreadable, undecryptable, malformed, or oversized (>256 KiB)
    /// identity files fall back to <c>HasIdentity=false</c> — never a partial parse.</summary>
    ScreenTimeLimit.Core.Models.DeviceIdentity? Load();

    /// <summary>Atomic write: noaccess seal already in place → protect → write `.tmp` →
    /// replace-or-move → final DACL. Failures propagate to the caller.</summary>
    void Save(ScreenTimeLimit.Core.Models.DeviceIdentity identity);

    /// <summary>
    /// Takes no argument: it acts on the one identity this store loads and saves, with no
    /// per-identity selection.
    /// </summary>
    void Clear();
}
