/*
 * Turns IPC message records into one-line JSON objects tagged with a "type" property, and turns
 * such lines back into records. Encode serializes the record and then adds the tag from WireType.
 * Decode reads the tag and picks the record type to bind to, so both name tables must list the
 * same pairs. Both directions share one options instance: web defaults (camelCase property names),
 * enums written as camelCase strings with integers still accepted, and nulls written out.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ScreenTimeLimit.Core;

public static class IpcCodec
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        // Wire nulls (e.g. a state message's `remaining` while connected) must reach the other
        // side as null, not be dropped - its decoder requires the property to be present.
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };

    public static string Encode(object message)
    {
        var node = JsonSerializer.SerializeToNode(message, message.GetType(), Json)!.AsObject();
        // The tag is set on the object node after serialization. A type missing from WireType
        // throws ArgumentException before any text is produced.
        node["type"] = WireType(message.GetType());
        return node.ToJsonString(Json);
    }

    public static object? Decode(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        JsonNode? node;
        // Blank or malformed lines give null instead of an exception.
        try { node = JsonNode.Parse(line); }
        catch (JsonException) { return null; }

        // A missing or unrecognized tag gives null. Otherwise the matching record is bound from
        // the same node, and its extra "type" property is ignored.
        return node?["type"]?.GetValue<string>() switch
        {
            "state" => node.Deserialize<StateMessage>(Json),
            "connectResult" => node.Deserialize<ConnectResultMessage>(Json),
            "lock" => node.Deserialize<LockMessage>(Json),
            "hello" => node.Deserialize<HelloMessage>(Json),
            "session" => node.Deserialize<SessionMessage>(Json),
            "connect" => node.Deserialize<ConnectMessage>(Json),
            "retry" => node.Deserialize<RetryMessage>(Json),
            "confirmationShown" => node.Deserialize<ConfirmationShownMessage>(Json),
            "unlock" => node.Deserialize<UnlockRequestMessage>(Json),
            "unlockResult" => node.Deserialize<UnlockResultMessage>(Json),
            "diagnosticsRequest" => node.Deserialize<DiagnosticsRequestMessage>(Json),
            "diagnosticsReport" => node.Deserialize<DiagnosticsReportMessage>(Json),
            "accountsRequest" => node.Deserialize<AccountsRequestMessage>(Json),
            "accounts" => node.Deserialize<AccountsMessage>(Json),
            "chooseAccount" => node.Deserialize<ChooseAccountMessage>(Json),
            "chooseAccountResult" => node.Deserialize<ChooseAccountResultMessage>(Json),
            _ => null,
        };
    }

    /// <summary>
    /// Matches on the simple type name only. A renamed record throws here until its new name is
    /// added, and its tag must also match a Decode case.
    /// </summary>
    private static string WireType(Type t) => t.Name switch
    {
        // Wire names - lower-camel. JsonStringEnumConverter handles enum values elsewhere.
        "StateMessage" => "state",
        "ConnectResultMessage" => "connectResult",
        "LockMessage" => "lock",
        "HelloMessage" => "hello",
        "SessionMessage" => "session",
        "ConnectMessage" => "connect",
        "RetryMessage" => "retry",
        "ConfirmationShownMessage" => "confirmationShown",
        "UnlockRequestMessage" => "unlock",
        "UnlockResultMessage" => "unlockResult",
        "DiagnosticsRequestMessage" => "diagnosticsRequest",
        "DiagnosticsReportMessage" => "diagnosticsReport",
        "AccountsRequestMessage" => "accountsRequest",
        "AccountsMessage" => "accounts",
        "ChooseAccountMessage" => "chooseAccount",
        "ChooseAccountResultMessage" => "chooseAccountResult",
        _ => throw new ArgumentException("not an IPC message: " + t.Name),
    };
}
