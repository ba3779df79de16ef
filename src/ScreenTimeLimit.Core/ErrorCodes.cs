/*
 * Five string error-code constants, each value spelling its member name in upper snake case.
 */
namespace ScreenTimeLimit.Core;

public static class ErrorCodes
{
    public const string NoInternet = "NO_INTERNET";
    public const string ServerUnreachable = "SERVER_UNREACHABLE";
    public const string ServerError = "SERVER_ERROR";
    public const string AuthRejected = "AUTH_REJECTED";
    public const string PairingRejected = "PAIRING_REJECTED";
}
