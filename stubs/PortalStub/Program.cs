// A STAND-IN for the parents' portal, which is a server that commands devices and can't be had here.
// It answers exactly the calls the agent's RemoteApiClient makes, on 127.0.0.1: it pairs the tokens
// and codes it is started with (Stub:Codes), issues each device its id and secret, refuses a bad
// signature or an unknown device with 401, and answers each heartbeat from a small policy file
// (Stub:PolicyFile) that it rereads every time, counting used time from the heartbeats it receives.
// A parent's side is two calls: DELETE /devices/{id} revokes a device, and
// GET /children/{id}/unlock-code?minutes=N computes the parent unlock code for the policy's key.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ScreenTimeLimit.Core;
using ScreenTimeLimit.Core.Models;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var codes = (app.Configuration["Stub:Codes"] ?? string.Empty)
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
var policyPath = Path.GetFullPath(app.Configuration["Stub:PolicyFile"] ?? "policy.json");
var devicesPath = app.Configuration["Stub:DevicesFile"] ?? Path.ChangeExtension(policyPath, ".devices.json");
var portal = new Portal(devicesPath, json);

app.MapPost("/devices/pair", (PairRequest request) =>
{
    var code = request.InstallationToken.Replace("-", string.Empty);
    if (!codes.Any(c => string.Equals(c.Replace("-", string.Empty), code, StringComparison.OrdinalIgnoreCase)))
        return Results.BadRequest(new { error = "CODE_INVALID" });
    var device = portal.Pair(request.MachineInfo.Hostname);
    app.Logger.LogInformation("paired {Host} as {DeviceId}", request.MachineInfo.Hostname, device.Id);
    return Results.Ok(new PairResponse(device.Id, device.Secret, Policy.Read(policyPath, json).ChildName));
});

app.MapPost("/devices/{id:guid}/heartbeat", async (Guid id, HttpRequest http) =>
{
    if (await portal.VerifyAsync(id, http) is not var (device, body)) return Results.Unauthorized();
    var request = JsonSerializer.Deserialize<HeartbeatRequest>(body, json)!;
    var policy = Policy.Read(policyPath, json);
    var response = portal.Heartbeat(device, request, policy, DateTimeOffset.UtcNow, Update(policy, http));
    app.Logger.LogInformation("heartbeat {DeviceId}: {Verdict} {Reason}, used {Used}s", id, response.Verdict, response.Reason, response.UsedSecondsToday);
    return Results.Ok(response);
});

app.MapPost("/devices/{id:guid}/events", async (Guid id, HttpRequest http) =>
{
    if (await portal.VerifyAsync(id, http) is not var (_, body)) return Results.Unauthorized();
    foreach (var e in JsonSerializer.Deserialize<EventsRequest>(body, json)!.Events)
        app.Logger.LogInformation("event from {DeviceId}: {Kind} at {At}", id, e.Kind, e.At);
    return Results.NoContent();
});

app.MapPost("/devices/{id:guid}/child-account", async (Guid id, HttpRequest http) =>
{
    if (await portal.VerifyAsync(id, http) is not var (device, body)) return Results.Unauthorized();
    var sid = JsonSerializer.Deserialize<ChildAccountRequest>(body, json)!.Sid;
    var policy = Policy.Read(policyPath, json);
    var error = portal.ChooseAccount(device, sid, policy);
    return error is null
        ? Results.Ok(new ChildAccountResponse(policy.ChildName, device.AccountName!))
        : Results.Json(new { error }, statusCode: error == "ACCOUNT_NOT_FOUND" ? 404 : 409);
});

app.MapDelete("/devices/{id:guid}", (Guid id) => portal.Revoke(id) ? Results.NoContent() : Results.NotFound());

app.MapGet("/children/{id:guid}/unlock-code", (Guid id, int minutes) =>
{
    var policy = Policy.Read(policyPath, json);
    if (id != policy.ChildId || FileUnlockKeyStore.Parse(policy.UnlockKey ?? string.Empty) is not { } key) return Results.NotFound();
    return Results.Ok(new { code = ParentUnlockCode.Compute(key, ParentUnlockCode.Window(DateTimeOffset.UtcNow), minutes, id) });
});

// Update packages sit beside the policy file.
app.MapGet("/files/{name}", (string name) =>
    File.Exists(Path.Combine(Path.GetDirectoryName(policyPath)!, Path.GetFileName(name)))
        ? Results.File(Path.Combine(Path.GetDirectoryName(policyPath)!, Path.GetFileName(name)), "application/octet-stream")
        : Results.NotFound());

app.Run();

UpdateOffer? Update(Policy policy, HttpRequest http)
{
    if (policy.Update is not { } update) return null;
    var path = Path.Combine(Path.GetDirectoryName(policyPath)!, update.File);
    if (!File.Exists(path)) return null;
    var bytes = File.ReadAllBytes(path);
    return new UpdateOffer(update.Version, $"{http.Scheme}://{http.Host}/files/{Uri.EscapeDataString(update.File)}",
        Convert.ToHexString(SHA256.HashData(bytes)), bytes.Length);
}

/// <summary>The policy file, as a parent would set it in the portal.</summary>
internal sealed record Policy(
    string ChildName,
    Guid ChildId,
    string Timezone = "UTC",
    int? DailyLimitMinutes = null,
    Hours? AllowedHours = null,
    bool ManualBlock = false,
    string? UnlockKey = null,
    Dictionary<string, string>? Accounts = null,
    PolicyUpdate? Update = null)
{
    public static Policy Read(string path, JsonSerializerOptions json)
    {
        var text = File.ReadAllText(path);
        return JsonSerializer.Deserialize<Policy>(text, json)! with { Version = Math.Abs(text.GetHashCode(StringComparison.Ordinal)) % 1_000_000 };
    }

    [JsonIgnore] public int Version { get; init; }
}

internal sealed record Hours(string Start, string End);

internal sealed record PolicyUpdate(string Version, string File);

internal sealed class Device
{
    public Guid Id { get; set; }
    public string Secret { get; set; } = string.Empty;
    public string Hostname { get; set; } = string.Empty;
    public string? AccountName { get; set; }
    public string? AccountSid { get; set; }
}

/// <summary>The devices this portal knows (kept in a file, so a restart keeps them) and the child's day.</summary>
internal sealed class Portal(string devicesPath, JsonSerializerOptions json)
{
    // A heartbeat counts the time since the previous one, up to this much.
    private static readonly TimeSpan MaxCounted = TimeSpan.FromSeconds(60);

    private readonly object _gate = new();
    private readonly Dictionary<Guid, Device> _devices = File.Exists(devicesPath)
        ? JsonSerializer.Deserialize<List<Device>>(File.ReadAllText(devicesPath), json)!.ToDictionary(d => d.Id)
        : new();
    private DateOnly _day;
    private long _usedSeconds;
    private DateTimeOffset? _lastActiveBeat;
    private DateTimeOffset? _blockedAt;

    public Device Pair(string hostname)
    {
        var device = new Device { Id = Guid.NewGuid(), Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), Hostname = hostname };
        lock (_gate)
        {
            _devices[device.Id] = device;
            Save();
        }
        return device;
    }

    public bool Revoke(Guid id)
    {
        lock (_gate)
        {
            var removed = _devices.Remove(id);
            Save();
            return removed;
        }
    }

    /// <summary>The device and the exact body it signed, or null for an unknown device or a bad signature.</summary>
    public async Task<(Device, string)?> VerifyAsync(Guid id, HttpRequest http)
    {
        var body = await new StreamReader(http.Body, Encoding.UTF8).ReadToEndAsync();
        Device? device;
        lock (_gate) device = _devices.GetValueOrDefault(id);
        if (device is null) return null;
        var expected = HmacSigner.Compute(device.Secret, body, http.Headers["X-Timestamp"].ToString(), http.Headers["X-Nonce"].ToString());
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(http.Headers["X-Signature"].ToString()))
            ? (device, body)
            : null;
    }

    public string? ChooseAccount(Device device, string sid, Policy policy)
    {
        lock (_gate)
        {
            if (device.AccountName is not null) return "CHILD_ACCOUNT_ALREADY_SET";
            if (policy.Accounts?.GetValueOrDefault(sid) is not { } name) return "ACCOUNT_NOT_FOUND";
            if (_devices.Values.Any(d => d.AccountSid == sid)) return "ACCOUNT_ASSIGNED";
            (device.AccountSid, device.AccountName) = (sid, name);
            Save();
            return null;
        }
    }

    public HeartbeatResponse Heartbeat(Device device, HeartbeatRequest request, Policy policy, DateTimeOffset now, UpdateOffer? update)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById(policy.Timezone);
        var local = TimeZoneInfo.ConvertTime(now, zone);
        lock (_gate)
        {
            if (DateOnly.FromDateTime(local.DateTime) != _day)
            {
                (_day, _usedSeconds) = (DateOnly.FromDateTime(local.DateTime), 0);
            }
            if (request.SessionActive && _lastActiveBeat is { } previous)
            {
                _usedSeconds += (long)Math.Min((now - previous).TotalSeconds, MaxCounted.TotalSeconds);
            }
            _lastActiveBeat = request.SessionActive ? now : null;
            _blockedAt = policy.ManualBlock ? _blockedAt ?? now : null;

            DateTimeOffset At(string hhmm, int days = 0) =>
                new DateTimeOffset(local.Date.AddDays(days) + TimeSpan.Parse(hhmm), zone.GetUtcOffset(local.Date.AddDays(days))).ToUniversalTime();
            var limit = policy.DailyLimitMinutes * 60L;
            var left = limit - _usedSeconds;
            DateTimeOffset? start = policy.AllowedHours is { } h ? At(h.Start) : null;
            DateTimeOffset? end = policy.AllowedHours is { } w ? At(w.End) : null;
            var untilEnd = end is { } e ? (long)(e - now).TotalSeconds : (long?)null;

            (string verdict, string? reason, long? remaining, DateTimeOffset? next) = true switch
            {
                _ when _blockedAt is not null => ("blocked", "MANUAL_BLOCK", 0, null),
                _ when now < start => ("blocked", "OUTSIDE_HOURS", 0, start),
                _ when now >= end => ("blocked", "OUTSIDE_HOURS", 0, At(policy.AllowedHours!.Start, 1)),
                _ when left <= 0 => ("blocked", "LIMIT_REACHED", 0, start is null ? At("00:00", 1) : At(policy.AllowedHours!.Start, 1)),
                _ when untilEnd < (left ?? long.MaxValue) => (untilEnd <= 600 ? "warning" : "allowed", untilEnd <= 600 ? "ALLOWED_HOURS_ENDING" : null, untilEnd, end),
                _ when left is not null => (left <= 600 ? "warning" : "allowed", left <= 600 ? "LIMIT_ENDING" : null, left, null),
                _ => ("allowed", null, null, null),
            };
            return new HeartbeatResponse(verdict, reason, remaining, next, now, policy.Version,
                AllowedHoursToday: policy.AllowedHours is { } hours ? new AllowedHours("WINDOW", hours.Start, hours.End) : new AllowedHours("ALLOWED_ALL_DAY", "", ""),
                UsedSecondsToday: _usedSeconds,
                DailyLimitSecondsToday: limit,
                ChildName: policy.ChildName,
                Update: update,
                ManualBlockAt: _blockedAt,
                Subject: "CHILD",
                ChildAccountName: device.AccountName,
                SubjectChildId: policy.ChildId,
                UnlockKeys: policy.UnlockKey is { } key ? [new UnlockKeyGrant(policy.ChildId, key)] : null);
        }
    }

    private void Save() => File.WriteAllText(devicesPath, JsonSerializer.Serialize(_devices.Values, json));
}
