using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Core.Models;

namespace ScreenTimeLimit.Agent;

/// <summary>
/// The parents' portal as the agent calls it: JSON with web naming. Pairing is the one unsigned call;
/// every device call is signed with <see cref="HmacSigner"/> over the exact body sent.
/// </summary>
public sealed class RemoteApiClient(IHttpClientFactory http, IOptions<AgentOptions> options) : IPairingApi
{
    public const string ClientName = "portal";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>A refused token or code is a <see cref="PairingRejectedException"/> with the portal's
    /// reason; any other failure an <see cref="HttpRequestException"/> with its status.</summary>
    public Task<PairResponse> PairAsync(PairRequest request, CancellationToken ct) =>
        SendAsync<PairResponse>("devices/pair", request, null, ct);

    public Task<HeartbeatResponse> HeartbeatAsync(DeviceIdentity device, HeartbeatRequest request, CancellationToken ct) =>
        SendAsync<HeartbeatResponse>($"devices/{device.DeviceId}/heartbeat", request, device, ct);

    public Task SendEventsAsync(DeviceIdentity device, EventsRequest request, CancellationToken ct) =>
        SendAsync<JsonElement?>($"devices/{device.DeviceId}/events", request, device, ct);

    /// <summary>The portal's refusals (ACCOUNT_ASSIGNED, ACCOUNT_NOT_FOUND, CHILD_ACCOUNT_ALREADY_SET)
    /// come as <see cref="PairingRejectedException"/> with that reason.</summary>
    public Task<ChildAccountResponse> SetChildAccountAsync(DeviceIdentity device, ChildAccountRequest request, CancellationToken ct) =>
        SendAsync<ChildAccountResponse>($"devices/{device.DeviceId}/child-account", request, device, ct);

    private async Task<T> SendAsync<T>(string path, object payload, DeviceIdentity? device, CancellationToken ct)
    {
        // Serialized once, using the runtime type so a derived payload's fields are included. This
        // exact string is both signed and sent, so serializing it again could break the signature.
        var body = JsonSerializer.Serialize(payload, payload.GetType(), Json);
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(options.Value.ApiBaseUrl.TrimEnd('/') + "/"), path))
        {
            // UTF-8 without a byte-order mark, so the bytes on the wire are the bytes of the
            // signed text.
            Content = new StringContent(body, new UTF8Encoding(false), "application/json"),
        };
        if (device is not null)
        {
            // Only device calls are signed. Pairing passes a null device and goes out without any
            // of these headers.
            var (signature, timestamp, nonce) = new HmacSigner(device.DeviceSecret).Sign(body);
            message.Headers.Add("X-Device-Id", device.DeviceId.ToString());
            message.Headers.Add("X-Signature", signature);
            message.Headers.Add("X-Timestamp", timestamp);
            message.Headers.Add("X-Nonce", nonce);
        }
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        using var response = await http.CreateClient(ClientName).SendAsync(message, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (response.IsSuccessStatusCode)
        {
            // An empty success body yields default; for SendEventsAsync's JsonElement? that is
            // null.
            return text.Length == 0 ? default! : JsonSerializer.Deserialize<T>(text, Json)!;
        }
        // A 401 is the device's registration being refused (AUTH_REJECTED), never a reason to show.
        if (response.StatusCode != HttpStatusCode.Unauthorized && (int)response.StatusCode < 500 && Reason(text) is { } reason)
        {
            throw new PairingRejectedException(reason);
        }
        throw new HttpRequestException($"{path} answered {(int)response.StatusCode}", null, response.StatusCode);
    }

    /// <summary>
    /// Null when the body is not JSON or has no string "error" property.
    /// </summary>
    private static string? Reason(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
