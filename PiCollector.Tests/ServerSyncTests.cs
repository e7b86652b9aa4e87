/*
 * Drives ServerSync against an in-process HTTP handler that records each request's URL, device
 * header, bearer token and JSON body, and answers through a function that tests can swap. The
 * tests walk the register, sync and move sequence with LocalStore saving the connection, heartbeat
 * throttling, choosing and marking upload batches, the mapping of errors to IOException, URL
 * validation, and certificate acceptance. Each test class instance gets its own temp directory,
 * which is deleted on Dispose.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace PiCollector.Tests;

/// <summary>
/// Plays the admin backend inside the test: answers each call through <c>answer</c>, by default
/// as a working backend does, and keeps what was sent.
/// </summary>
internal sealed class Backend : HttpMessageHandler
{
    /// <summary>
    /// Calls are kept in send order, so tests index them: position 0 is the register call, and
    /// later entries follow each sync or move.
    /// </summary>
    public readonly List<(string Url, string? Device, string? Token, JsonElement Body)> Calls = [];
    /// <summary>
    /// Swapped mid-test to simulate failures; Working is the default behaviour.
    /// </summary>
    public Func<string, JsonElement, (HttpStatusCode, string)> Answer = Working;

    /// <summary>
    /// Register returns a fixed token, records echoes back every record_id it was sent as accepted,
    /// so by default every uploaded record counts, and any other path gets an empty object.
    /// </summary>
    public static (HttpStatusCode, string) Working(string path, JsonElement body) => path switch
    {
        "/api/device/register" => (HttpStatusCode.OK, "{\"device_token\":\"server-token\"}"),
        "/api/device/records" => (HttpStatusCode.OK, JsonSerializer.Serialize(new
        {
            accepted = body.GetProperty("records").EnumerateArray().Select(r => r.GetProperty("record_id").GetString()),
        })),
        _ => (HttpStatusCode.OK, "{}"),
    };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        // Every call the tests make carries a JSON body, which this parse requires; Clone detaches
        // the element so the stored body stays readable after the document goes out of scope.
        var body = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancel)).RootElement.Clone();
        // The device id comes from the single X-Device-Id value, and the token is the
        // Authorization parameter, the part after "Bearer".
        Calls.Add((request.RequestUri!.ToString(), request.Headers.TryGetValues("X-Device-Id", out var id) ? id.Single() : null,
            request.Headers.Authorization?.Parameter, body));
        // Answers key on the path only, so a move to another host gets the same replies.
        var (status, text) = Answer(request.RequestUri.AbsolutePath, body);
        return new HttpResponseMessage(status) { Content = new StringContent(text) };
    }
}

public sealed class ServerSyncTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("picollector-").FullName;
    private readonly Backend backend = new();
    private readonly CollectorConfig config = new() { DeviceCode = "SG01", DeviceName = "电脑" };

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public async Task RegisterSyncMoveAndPurgeAsServerFormDoes()
    {
        var store = new LocalStore(root);
        store.Save(StoreTests.Record("r1"));
        using var sync = new ServerSync(backend);
        // ValidateUrl trims the input, lowercases the host and drops the trailing slash, as the
        // later equality shows; the connection holding a locally made token is saved before
        // registering.
        var connection = new ServerConnection(ServerSync.ValidateUrl(" https://Server.Example:8443/ "), "local-token", false);
        store.SaveConnection(connection);
        // Register sends the local token, and the token in the reply replaces it in the returned
        // connection.
        connection = await sync.Register(connection.Url, "CODE", config, connection.DeviceToken);
        store.SaveConnection(connection);
        Assert.Equal(new ServerConnection("https://server.example:8443", "server-token"), store.LoadConnection());
        var register = backend.Calls[0].Body;
        Assert.Equal(("CODE", "local-token", config.DeviceId), (register.GetProperty("enrollment_code").GetString(),
            register.GetProperty("device_token").GetString(), register.GetProperty("device_id").GetString()));

        // One stored record is uploaded, accepted and marked synced, so Sync returns 1.
        Assert.Equal(1, await sync.Sync(store, config, connection, false));
        Assert.Equal(("SG01", "synced"), (backend.Calls[1].Body.GetProperty("device_code").GetString(), store.All()[0].SyncStatus));
        // After registering, each call carries the config's device id and the server-issued token.
        Assert.All(backend.Calls.Skip(1), c => Assert.Equal((config.DeviceId, "server-token"), (c.Device, c.Token)));

        // With r1 already synced, the move uploads nothing (count 0), saves the new URL and ends
        // with a heartbeat to the new host.
        var (moved, count) = await sync.Move(store, config, connection, "https://new.example");
        Assert.Equal((0, "https://new.example"), (count, store.LoadConnection()!.Url));
        Assert.StartsWith("https://new.example/api/device/heartbeat", backend.Calls[^1].Url);

        // A 410 reply makes Move throw with the server's error text, and the stored URL stays at
        // the previous host.
        backend.Answer = (_, _) => (HttpStatusCode.Gone, "{\"error\":\"这台电脑已被彻底删除\"}");
        var purged = await Assert.ThrowsAsync<IOException>(() => sync.Move(store, config, moved, "https://other.example"));
        Assert.Contains("彻底删除", purged.Message);
        Assert.Equal("https://new.example", store.LoadConnection()!.Url);
    }

    [Fact]
    public async Task SyncHeartbeatsWhenDueOrBusyChanges()
    {
        var store = new LocalStore(root);
        using var sync = new ServerSync(backend);
        var connection = new ServerConnection("https://server.example", "t");
        // Two idle syncs in a row send one heartbeat, since the second is not yet due and the
        // empty store has nothing to upload.
        await sync.Sync(store, config, connection, false);
        await sync.Sync(store, config, connection, false);
        Assert.Single(backend.Calls);
        // A change of the busy flag forces a heartbeat even when one is not due.
        await sync.Sync(store, config, connection, true);
        Assert.Equal(2, backend.Calls.Count);
        Assert.True(backend.Calls[1].Body.GetProperty("busy").GetBoolean());
    }

    [Fact]
    public async Task SyncUploadsFinishedUnsyncedOldestFiftyAndMarksOnlyAccepted()
    {
        var store = new LocalStore(root);
        // Fifty-six finished records: a{i} start at 01:00 and b{i} at 02:00 on day i, so the
        // oldest-first order interleaves a1, b1, a2, b2 and so on.
        for (var i = 1; i <= 28; i++)
        {
            store.Save(StoreTests.Record($"a{i}", "success", i));
            store.Save(StoreTests.Record($"b{i}", "failed", i) with { StartedAt = new DateTimeOffset(2026, 5, i, 2, 0, 0, TimeSpan.Zero) });
        }
        store.Save(StoreTests.Record("running", "running", 1));
        store.Save(StoreTests.Record("done", "success", 1) with { SyncStatus = "synced" });
        // The backend claims a1, b1, plus "running" (never sent) and "unknown"; only ids that were
        // in the batch get marked, so Sync returns 2.
        backend.Answer = (path, body) => path == "/api/device/records"
            ? (HttpStatusCode.OK, "{\"accepted\":[\"a1\",\"b1\",\"running\",\"unknown\"]}")
            : Backend.Working(path, body);
        using var sync = new ServerSync(backend);
        Assert.Equal(2, await sync.Sync(store, config, new ServerConnection("https://server.example", "t"), false));
        var sent = backend.Calls[^1].Body.GetProperty("records").EnumerateArray().Select(r => r.GetProperty("record_id").GetString()).ToArray();
        // The oldest 50 are a1 through b25; a26 to b28, six records, wait for a later sync.
        Assert.Equal(50, sent.Length);
        Assert.Equal(new[] { "a1", "b1", "a2" }, sent[..3]);
        Assert.DoesNotContain("running", sent);
        Assert.DoesNotContain("done", sent);
        Assert.Equal(new[] { "a1", "b1", "done" }, store.All().Where(r => r.SyncStatus == "synced").Select(r => r.RecordId).Order());
    }

    [Fact]
    public async Task ErrorsComeBackAsIOExceptions()
    {
        var store = new LocalStore(root);
        using var sync = new ServerSync(backend);
        var connection = new ServerConnection("https://server.example", "t");
        // A 403 reply surfaces its error field as the exception message.
        backend.Answer = (_, _) => (HttpStatusCode.Forbidden, "{\"error\":\"接入码无效\"}");
        Assert.Equal("接入码无效", (await Assert.ThrowsAsync<IOException>(() => sync.Register("https://server.example", "x", config, "t"))).Message);
        // A 502 reply without an error field gives the fixed connection-failure text.
        backend.Answer = (_, _) => (HttpStatusCode.BadGateway, "{}");
        Assert.Equal("连接服务器失败", (await Assert.ThrowsAsync<IOException>(() => sync.Sync(store, config, connection, false))).Message);
        // A 200 reply with a non-JSON body gives the fixed invalid-data text.
        backend.Answer = (_, _) => (HttpStatusCode.OK, "<html>");
        Assert.Equal("服务器没有返回有效数据，请稍后重试。", (await Assert.ThrowsAsync<IOException>(() => sync.Sync(store, config, connection, false))).Message);
        var calls = backend.Calls.Count;
        // An unregistered connection fails before any request is sent, so the call count is
        // unchanged.
        await Assert.ThrowsAsync<IOException>(() => sync.Sync(store, config, connection with { Registered = false }, false));
        Assert.Equal(calls, backend.Calls.Count);
    }

    [Fact]
    public void ValidateUrlAcceptsOnlyAnHttpsRoot()
    {
        Assert.Equal("https://a.example", ServerSync.ValidateUrl("https://a.example/"));
        // Rejected inputs: plain http, a path, user info, a query, a fragment, and a missing
        // scheme.
        foreach (var bad in new[] { "http://a.example", "https://a.example/api", "https://u:p@a.example", "https://a.example/?q=1", "https://a.example/#x", "a.example" })
            Assert.Throws<ArgumentException>(() => ServerSync.ValidateUrl(bad));
    }

    [Fact]
    public void CertificateIsPinnedByKeyElseNeedsACleanChain()
    {
        using var key = ECDsa.Create();
        using var certificate = new CertificateRequest("CN=test", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The pinned authority is only named here, never called.
        var pinned = new Uri("https://203.0.113.10:8443/");
        // For the pinned authority, a freshly made self-signed certificate is refused even with no
        // policy errors, and so is a null certificate.
        Assert.False(ServerCertificate.Accept(pinned, certificate, SslPolicyErrors.None));
        Assert.False(ServerCertificate.Accept(pinned, null, SslPolicyErrors.None));
        var other = new Uri("https://server.example/");
        // Any other host is accepted only when the platform reports no chain or name errors.
        Assert.True(ServerCertificate.Accept(other, certificate, SslPolicyErrors.None));
        Assert.False(ServerCertificate.Accept(other, certificate, SslPolicyErrors.RemoteCertificateChainErrors));
    }
}
