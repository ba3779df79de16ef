/*
 * Declares immutable record types used as message payloads; result records pair an Ok flag with an
 * optional Reason that defaults to null.
 */
namespace ScreenTimeLimit.Core;

public sealed record ChooseAccountResultMessage(bool Ok, string? Reason = null, string? AccountName = null);

public sealed record ConnectResultMessage(bool Ok, string? Reason = null);

public sealed record HelloMessage(bool SessionActive, bool Locked);

public sealed record SessionMessage(bool SessionActive, bool Locked);

public sealed record ConnectMessage(string Code);

/// <summary>
/// Records with no parameters carry no data, so any two instances compare equal.
/// </summary>
public sealed record RetryMessage;

public sealed record ConfirmationShownMessage;

public sealed record UnlockRequestMessage(string Code);

public sealed record UnlockResultMessage(UnlockStatus Status, int AttemptsLeft, long RetryAfterSeconds, int Minutes);

public sealed record AccountsRequestMessage;

public sealed record ChooseAccountMessage(string Sid);
