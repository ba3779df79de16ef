using System.Net;
using System.Net.Http;

namespace ScreenTimeLimit.Core;

// Classifies a failed pairing attempt into a short error code. Whether there
// is internet at all is passed in separately, because a failed request alone
// says nothing about whether the network or the server is at fault.
public static class ConnectionClassifier
{
    public static string Classify(Exception ex, LinkStatus internet)
    {
        // Order matters: an explicit rejection wins even offline, and no internet outranks any
        // HTTP status. Only 401 maps to AuthRejected; other 4xx or no status means unreachable.
        if (ex is PairingRejectedException) return ErrorCodes.PairingRejected;
        if (internet == LinkStatus.Down) return ErrorCodes.NoInternet;
        if (ex is HttpRequestException { StatusCode: { } code } && (int)code >= 500)
            return ErrorCodes.ServerError;
        if (ex is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized })
            return ErrorCodes.AuthRejected;
        return ErrorCodes.ServerUnreachable;
    }
}
