/*
 * Three pairing states numbered 0 to 2; Unpaired is the default value.
 */
namespace ScreenTimeLimit.Core;

public enum PairingStatus
{
    Unpaired,
    Connecting,
    Paired,
}
