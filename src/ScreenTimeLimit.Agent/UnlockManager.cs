using Microsoft.Extensions.Options;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// The parent unlock on this computer: the keys the portal hands down (also where
/// <see cref="UnlockKeySync"/> writes them), the unlock state that survives a restart, and the
/// clock anchored to the portal's time that both count by.
/// </summary>
public sealed class UnlockManager
{
    public UnlockManager(IOptions<AgentOptions> options)
    {
        Keys = new FileUnlockKeyStore(options.Value.UnlockKeyPath, AgentContext.Harden);
        // The Clock initializer runs before this constructor body, so ParentUnlock gets the same
        // instance that is exposed as Clock.
        Unlock = new ParentUnlock(Keys, new FileUnlockStateStore(options.Value.UnlockStatePath, AgentContext.Harden), Clock);
        // Keys is passed as both arguments, so the keys Sync writes are the ones the unlock checks
        // against.
        Sync = new UnlockKeySync(Keys, Keys);
    }

    public TrustedClock Clock { get; } = new();
    public FileUnlockKeyStore Keys { get; }
    public ParentUnlock Unlock { get; }
    public UnlockKeySync Sync { get; }

    /// <summary>A code the child typed at the console, answered for that child.</summary>
    public UnlockResultMessage TryUnlock(string code, DateTimeOffset wall, TimeSpan awake, Guid? childAtConsole)
    {
        var result = Unlock.TryUnlock(code, wall, awake, childAtConsole);
        return new UnlockResultMessage(result.Status, result.AttemptsLeft, result.RetryAfterSeconds, result.Minutes);
    }
}
