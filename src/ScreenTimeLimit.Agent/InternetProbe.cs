using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ScreenTimeLimit.Core;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// Inspects the current internet status.
/// A local NIC with no IP address cannot reach <c>msftconnecttest.com</c>, so no connectivity is
/// decided without any traffic; otherwise one request is made and successfully contacting the host
/// <b>and getting a response</b> counts — whatever the status code or body — as reachable.
/// </summary>
internal static class InternetProbe
{
    /// <param name="probeUri"><see cref="AgentOptions.InternetProbeUrl"/>.</param>
    public static async Task<LinkStatus> CheckAsync(HttpClient http, Uri probeUri, CancellationToken ct)
    {
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            return LinkStatus.Down;
        }

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(5));
            using var response = await http.GetAsync(probeUri, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            return LinkStatus.Ok;
        }
        catch (Exception ex) when ((ex is HttpRequestException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            // unreachable or timed out; a genuine shutdown propagates instead
            return LinkStatus.Down;
        }
    }
}
