/*
 * Four update outcomes; None is 0 and so the default value.
 */
namespace ScreenTimeLimit.Core;

public enum UpdateOutcome
{
    None,
    Succeeded,
    Failed,
    Superseded,
}
