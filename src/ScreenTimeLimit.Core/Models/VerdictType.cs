/*
 * Three verdicts numbered 0 to 2; Allowed is the default value.
 */
namespace ScreenTimeLimit.Core.Models;

public enum VerdictType
{
    Allowed,
    Warn,
    Lock,
}
