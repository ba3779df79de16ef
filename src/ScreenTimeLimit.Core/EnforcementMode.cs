/*
 * Two enforcement modes; Monitor is 0, so an unset value defaults to Monitor.
 */
namespace ScreenTimeLimit.Core;

public enum EnforcementMode
{
    Monitor = 0,
    Enforce = 1,
}
