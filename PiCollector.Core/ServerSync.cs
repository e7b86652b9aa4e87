/*
 * Handles the collector's HTTPS exchange with the server. Register trades an enrollment code for a
 * device token. Sync sends a heartbeat when one is due or when the busy flag changes, then uploads
 * up to 50 unsynced finished records and marks those the server accepts. Move switches to a new
 * address, runs a sync there, and only then saves the new connection. Hosts in the pinned list are
 * checked by public-key hash instead of normal chain validation.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace PiCollector.Core;

public sealed record ServerConnection(string Url, string DeviceToken, bool Registered = true);

public static class ServerCertificate
{
    /// <summary>
    /// Keys are host:port authorities, and each value is the Base64 SHA-256 of the certificate's
    /// SubjectPublicKeyInfo.
    /// </summary>
    private static readonly Dictionary<string, string> Pinned = new()
        { ["203.0.113.10:8443"] = "M1tlCJmkW4mPNYoQ0J/AKGa5KO5K5F4ybv7krsUqtbI=" };

    public static bool Accept(Uri? uri, X509Certificate2? certificate,
        System.Net.Security.SslPolicyErrors errors)
    {
        // For hosts that are not pinned, the connection is accepted only when no policy errors
        // were reported.
        if (uri is null || !Pinned.TryGetValue(uri.Authority, out var expected))
            return errors == System.Net.Security.SslPolicyErrors.None;
        // For pinned hosts, policy errors are ignored and the key hash alone decides.
        return certificate is not null && Convert.ToBase64String(
            SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo())) == expected;
    }
}

public sealed class ServerSync : IDisposable
{
    private readonly HttpClient http;
    /// <summary>
    /// This defaults to the minimum value, so the first Sync always sends a heartbeat.
    /// </summary>
    private DateTimeOffset nextHeartbeat;
    /// <summary>
    /// This is null until the first heartbeat; any change in the busy value forces an early
    /// heartbeat.
    /// </summary>
    private bool? lastBusy;

    public ServerSync(HttpMessageHandler? handler = null)
    {
        // A supplied handler replaces this one entirely, including the redirect and certificate
        // settings.
        var selected = handler ?? new HttpClientHandler {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (request, certificate, _, errors) =>
                ServerCertificate.Accept(request.RequestUri, certificate, errors),
        };
        http = new HttpClient(selected);
    }

    public static string ValidateUrl(string value)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || uri.UserInfo.Length != 0 || uri.AbsolutePath != "/" ||
            uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new ArgumentException("请输入 HTTPS 服务器根地址，例如 https://server.example。");
        return uri.GetLeftPart(UriPartial.Authority);
    }

    private async Task<JsonDocument> Send(string url, string path, object body,
        string? device, string? token, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post,
            ValidateUrl(url) + path) {
            Content = JsonContent.Create(body, options: LocalStore.Json),
        };
        if (device is not null) request.Headers.Add("X-Device-Id", device);
        if (token is not null) request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // A 25-second limit, linked to the caller's token, covers both the send and the body read.
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        using var response = await http.SendAsync(request, timeout.Token);
        var text = await response.Content.ReadAsStringAsync(timeout.Token);
        JsonDocument document;
        // A body that is not JSON becomes an IOException whatever the status code.
        try { document = JsonDocument.Parse(text); }
        catch { throw new IOException("服务器没有返回有效数据，请稍后重试。"); }
        if (!response.IsSuccessStatusCode)
        {
            // Error responses raise the server's "error" text. On success the caller owns and must
            // dispose the document.
            var message = document.RootElement.TryGetProperty("error", out var value)
                ? value.GetString() : "连接服务器失败";
            document.Dispose();
            throw new IOException(message);
        }
        return document;
    }

    public async Task<ServerConnection> Register(string url, string enrollmentCode,
        CollectorConfig config, string deviceToken, CancellationToken cancel = default)
    {
        using var response = await Send(url, "/api/device/register", new {
            config.DeviceId, config.DeviceCode,
            config.DeviceName, EnrollmentCode = enrollmentCode,
            DeviceToken = deviceToken,
        }, null, null, cancel);
        // The stored URL is the normalized root returned by ValidateUrl.
        return new(ValidateUrl(url),
            response.RootElement.GetProperty("device_token").GetString() ??
            throw new IOException("设备凭据缺失"));
    }

    public async Task<int> Sync(LocalStore store, CollectorConfig config,
        ServerConnection connection, bool busy, CancellationToken cancel = default)
    {
        if (!connection.Registered)
            throw new IOException("设备接入尚未完成，请在服务器设置中填写接入码后重试。");
        if (DateTimeOffset.UtcNow >= nextHeartbeat || lastBusy != busy)
        {
            using var heartbeat = await Send(connection.Url, "/api/device/heartbeat", new {
                config.DeviceCode, config.DeviceName,
                config.ScheduleEnabled,
                config.EnabledAt,
                config.FourDailySince,
                Busy = busy, Version = "0.1.23",
            }, config.DeviceId, connection.DeviceToken, cancel);
            // The next heartbeat falls 270 to 330 seconds later, because Next(61) yields 0 to 60.
            nextHeartbeat = DateTimeOffset.UtcNow.AddSeconds(270 + Random.Shared.Next(61));
            lastBusy = busy;
        }
        // Only records in final statuses are sent, oldest first and at most 50 per call; the rest
        // wait for later calls.
        var pending = store.All()
            .Where(r => r.SyncStatus != "synced" &&
                r.Status is "success" or "failed" or "missed" or "empty" or "not_clicked")
            .OrderBy(r => r.StartedAt).Take(50).ToArray();
        if (pending.Length == 0) return 0;
        // Error messages are cut to 1000 characters before upload.
        using var response = await Send(connection.Url, "/api/device/records", new {
            Records = pending.Select(r => new {
                r.RecordId, r.StartedAt,
                r.ScheduledFor, r.Status,
                r.Nickname, r.RawNickname,
                r.AccountAnchor, r.NameSource,
                r.SignInCode,
                r.NodeReward, r.OutgoingConnections,
                r.IncomingConnections, r.Trigger,
                ErrorMessage = r.ErrorMessage?[..Math.Min(r.ErrorMessage.Length, 1000)],
                r.CompletedAt,
            }),
        }, config.DeviceId, connection.DeviceToken, cancel);
        // Only pending records whose IDs the server lists are marked, and the count includes only
        // those where MarkSynced returns true.
        var accepted = response.RootElement.GetProperty("accepted").EnumerateArray()
            .Select(x => x.GetString()).ToHashSet();
        var changed = 0;
        foreach (var record in pending.Where(r => accepted.Contains(r.RecordId)))
            if (store.MarkSynced(record)) changed++;
        return changed;
    }

    public async Task<(ServerConnection Connection, int Synced)> Move(
        LocalStore store, CollectorConfig config, ServerConnection connection,
        string url, CancellationToken cancel = default)
    {
        var moved = connection with { Url = ValidateUrl(url) };
        // Clearing this forces a heartbeat to the new address, which reports busy as false.
        nextHeartbeat = default;
        var synced = await Sync(store, config, moved, false, cancel);
        // The connection is saved only after Sync succeeds; any failure throws first and leaves
        // the stored connection unchanged.
        store.SaveConnection(moved);
        return (moved, synced);
    }

    public void Dispose() => http.Dispose();
}
