/*
 * Stand-in for the admin backend that ServerSync and ServerForm talk to, written from those
 * callers. It keeps devices, their tokens, last heartbeats and records in memory. A device
 * registers with the enrollment code given as --EnrollmentCode; heartbeats and records need its
 * X-Device-Id and Bearer token. DELETE /admin/devices/{id}, from this machine only, deletes a
 * device completely, as the real backend's purge does. Each request prints one line.
 */
using System.Collections.Concurrent;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();
var enrollmentCode = app.Configuration["EnrollmentCode"] ?? throw new ArgumentException("--EnrollmentCode is required");
var devices = new ConcurrentDictionary<string, Device>();
var deleted = new ConcurrentDictionary<string, bool>();

IResult Error(int status, string message, string line)
{
    Log(line + " -> " + status + " " + message);
    return Results.Json(new { Error = message }, statusCode: status);
}

void Log(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss} {line}");

// Returns the device that the request's id and token name, or the error to answer with.
(Device? Device, IResult? Error) Authorize(HttpRequest request, string what)
{
    var id = request.Headers["X-Device-Id"].ToString();
    if (deleted.ContainsKey(id)) return (null, Error(410, "这台电脑已在管理后台被彻底删除。", $"{what} {id}"));
    if (!devices.TryGetValue(id, out var device) || request.Headers.Authorization.ToString() != "Bearer " + device.Token)
        return (null, Error(401, "设备凭据无效，请重新接入。", $"{what} {id}"));
    return (device, null);
}

app.MapPost("/api/device/register", (Registration body) =>
{
    var line = $"register {body.DeviceId} {body.DeviceCode} {body.DeviceName}";
    if (body.EnrollmentCode != enrollmentCode) return Error(403, "设备接入码无效，请在管理后台重新获取。", line);
    if (string.IsNullOrEmpty(body.DeviceId) || string.IsNullOrEmpty(body.DeviceToken)) return Error(400, "接入信息不完整。", line);
    if (deleted.ContainsKey(body.DeviceId)) return Error(410, "这台电脑已在管理后台被彻底删除，请以新设备重新接入。", line);
    devices[body.DeviceId] = new Device(body.DeviceToken);
    Log(line + " -> registered");
    return Results.Json(new { DeviceToken = body.DeviceToken });
});

app.MapPost("/api/device/heartbeat", (HttpRequest request, JsonElement body) =>
{
    var (device, error) = Authorize(request, "heartbeat");
    if (device is null) return error!;
    device.Heartbeat = body;
    Log($"heartbeat {request.Headers["X-Device-Id"]} -> stored {JsonSerializer.Serialize(body)}");
    return Results.Json(new { Ok = true });
});

app.MapPost("/api/device/records", (HttpRequest request, Upload body) =>
{
    var (device, error) = Authorize(request, "records");
    if (device is null) return error!;
    var accepted = new List<string>();
    foreach (var record in body.Records ?? [])
        if (record.TryGetProperty("record_id", out var id) && id.GetString() is { Length: > 0 } recordId)
        {
            device.Records[recordId] = record;
            accepted.Add(recordId);
        }
    Log($"records {request.Headers["X-Device-Id"]} -> stored {accepted.Count} ({string.Join(", ", accepted)}), {device.Records.Count} in all");
    return Results.Json(new { Accepted = accepted });
});

app.MapDelete("/admin/devices/{id}", (HttpContext context, string id) =>
{
    if (context.Connection.RemoteIpAddress is not { } address || !System.Net.IPAddress.IsLoopback(address))
        return Results.StatusCode(403);
    var found = devices.TryRemove(id, out _);
    deleted[id] = true;
    Log($"admin delete {id} -> {(found ? "deleted" : "unknown, blocked")}");
    return Results.Json(new { Deleted = found });
});

app.Run();

internal sealed record Registration(string DeviceId, string DeviceCode, string DeviceName, string EnrollmentCode, string DeviceToken);

internal sealed record Upload(List<JsonElement>? Records);

internal sealed class Device(string token)
{
    public string Token { get; } = token;
    public JsonElement? Heartbeat { get; set; }
    public ConcurrentDictionary<string, JsonElement> Records { get; } = new();
}
