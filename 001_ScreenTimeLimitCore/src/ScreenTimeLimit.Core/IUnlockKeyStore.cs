namespace ScreenTimeLimit.Core;

public interface IUnlockKeyStore
{
    /// <summary>Empty/unreadable/missing → empty, never a partial parse.</summary>
    byte[] Load(Guid childId);

    /// <summary>Missing store → empty dictionary, never null.</summary>
    IReadOnlyDictionary<Guid, byte[]> All();
}
