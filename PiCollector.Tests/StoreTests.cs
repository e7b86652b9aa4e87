/*
 * Exercises LocalStore and CollectorConfig against a temp directory. It covers config persistence
 * with snake_case keys across store instances, calibration points tied to the window size,
 * Validate's text and range rules, files that parse as JSON null, recovery of interrupted records,
 * synced marking against the stored copy, record id checks, and CSV export format. Record builds
 * the minimal record that ServerSyncTests also uses.
 */
using System.Text;

namespace PiCollector.Tests;

public sealed class StoreTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("picollector-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// StartedAt is 01:00 UTC on the given day; callers vary status and day to control which
    /// records are eligible for upload and in what order.
    /// </summary>
    internal static CollectionRecord Record(string id, string status = "success", int day = 1) => new()
    {
        RecordId = id, DeviceId = "dev", DeviceCode = "SG01", DeviceName = "电脑", Trigger = "schedule",
        Status = status, StartedAt = new DateTimeOffset(2026, 5, day, 1, 0, 0, TimeSpan.Zero),
    };

    [Fact]
    public void StartSavesCodeAndNameAndBookingAcrossRestart()
    {
        // As Program and MainForm do: recover, load, save the code, name and a booked test, load again.
        var store = new LocalStore(root);
        store.RecoverInterrupted();
        var config = store.LoadConfig();
        var test = new OneTimeTest("test-1", DateTimeOffset.UtcNow.AddHours(1));
        store.SaveConfig(config with { DeviceCode = "新加坡01", DeviceName = "办公室", PendingTest = test });
        // A second store instance re-reads from disk, so the check covers persistence rather than
        // memory.
        var loaded = new LocalStore(root).LoadConfig();
        Assert.Equal((config.DeviceId, "新加坡01", "办公室", test), (loaded.DeviceId, loaded.DeviceCode, loaded.DeviceName, loaded.PendingTest));
        var json = File.ReadAllText(Path.Combine(root, "config.json"));
        Assert.Contains("\"device_code\"", json);
        Assert.Contains("\"pending_test\"", json);
        // SaveConfig validates before writing and rejects an empty device code.
        Assert.Throws<ArgumentException>(() => store.SaveConfig(loaded with { DeviceCode = "" }));
    }

    [Fact]
    public void CalibrationKeepsPointsOnlyForTheCalibratedSize()
    {
        // As CalibrationForm does for one step, then the size check before a collection.
        var config = new CollectorConfig().ForWindow(1280, 720) with { CalibrationWidth = 1280, CalibrationHeight = 720 };
        config = config with { MenuPoint = new(.1, .2), PiAppPoint = new(.05, .3), UseCalibratedPositions = true };
        // The calibrated size returns the very same instance; a different size drops PiAppPoint,
        // clears the flag and resets MenuPoint to its default.
        Assert.Same(config, config.ForWindow(1280, 720));
        var other = config.ForWindow(1920, 1080);
        Assert.Equal((null, false, new CollectorConfig().MenuPoint), (other.PiAppPoint, other.UseCalibratedPositions, other.MenuPoint));
    }

    [Fact]
    public void ValidateRefusesEachBadValue()
    {
        // Letters, digits, underscore, hyphen and CJK characters pass, as does a name with
        // surrounding spaces.
        var good = new CollectorConfig { DeviceCode = "A_1-新", DeviceName = " 名 " };
        good.Validate();
        // Each variant breaks one rule: a leading hyphen, a newline, a 33-character code, a blank
        // or 61-character name, a NaN coordinate or one outside the unit range, a null override
        // map, or an override with a control-character key and a blank value.
        foreach (var bad in new[]
        {
            good with { DeviceCode = "-A" }, good with { DeviceCode = "A\n" }, good with { DeviceCode = new string('A', 33) },
            good with { DeviceName = "  " }, good with { DeviceName = new string('名', 61) },
            good with { GreenPoint = new(double.NaN, .5) }, good with { BackPoint = new(.5, 1.01) },
            good with { PiAppPoint = new(-0.1, .5) }, good with { NicknameOverrides = null! },
            good with { NicknameOverrides = new() { ["\n王"] = " " } },
        })
            Assert.Throws<ArgumentException>(bad.Validate);
    }

    [Fact]
    public void FilesThatReadAsNullThrowAndStay()
    {
        var store = new LocalStore(root);
        // JSON null in any of the three files throws InvalidDataException instead of loading
        // defaults, and the file is left as written.
        foreach (var name in new[] { "config.json", "server.json", "records/x.json" })
            File.WriteAllText(Path.Combine(root, name), "null");
        Assert.Throws<InvalidDataException>(store.LoadConfig);
        Assert.Throws<InvalidDataException>(store.LoadConnection);
        Assert.Throws<InvalidDataException>(store.All);
        Assert.Equal("null", File.ReadAllText(Path.Combine(root, "config.json")));
    }

    [Fact]
    public void RecordsRecoverSyncAndRefuseUnsafeIds()
    {
        var store = new LocalStore(root);
        store.Save(Record("a", "running"));
        store.Save(Record("b", "success"));
        // A record still running becomes failed with an "interrupted" error code; finished records
        // are untouched.
        store.RecoverInterrupted();
        var all = store.All().ToDictionary(r => r.RecordId);
        Assert.Equal(("failed", "interrupted"), (all["a"].Status, all["a"].ErrorCode));
        Assert.Equal(("success", null), (all["b"].Status, all["b"].ErrorCode));

        var snapshot = all["b"];
        store.Save(snapshot with { Nickname = "改过" });
        // MarkSynced compares with the stored record, so a snapshot taken before the nickname
        // changed returns false, while a fresh read succeeds.
        Assert.False(store.MarkSynced(snapshot));
        Assert.True(store.MarkSynced(store.All().Single(r => r.RecordId == "b")));
        Assert.Equal("synced", store.All().Single(r => r.RecordId == "b").SyncStatus);

        // Ids containing a dot or a path separator, and the empty id, are refused before any file
        // is written.
        foreach (var id in new[] { "a.b", "../a", "a/b", "" })
            Assert.Throws<InvalidDataException>(() => store.Save(Record(id)));
    }

    [Fact]
    public void ExportCsvWritesBomHeaderQuotesAndGuards()
    {
        var store = new LocalStore(root);
        // The nickname starting with "=" must come out with an apostrophe prefix; the quotes in
        // the error message get doubled; 16:00 UTC is shown as 00:00 the next day at UTC+8.
        store.Save(Record("r1") with { Nickname = "=SUM(A1)", ErrorMessage = "say \"hi\"", NodeReward = 1.5m, ScheduledFor = new DateTimeOffset(2026, 5, 1, 16, 0, 0, TimeSpan.Zero) });
        var path = Path.Combine(root, "out.csv");
        store.ExportCsv(path);
        var bytes = File.ReadAllBytes(path);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        // The split accepts both CRLF and LF line ends.
        var lines = Encoding.UTF8.GetString(bytes[3..]).Split("\r\n", StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(l => l.Split('\n', StringSplitOptions.RemoveEmptyEntries)).ToArray();
        Assert.StartsWith("电脑编号,电脑名称,采集昵称,节点奖励,", lines[0]);
        Assert.StartsWith("\"SG01\",\"电脑\",\"'=SUM(A1)\",\"1.5\",\"2026-05-02 00:00:00\",", lines[1]);
        Assert.Contains(",\"成功\",\"say \"\"hi\"\"\",\"r1\",", lines[1]);
        // A leading space before a minus sign still gets the apostrophe guard; null becomes an
        // empty quoted cell, and an unknown status maps to fallback text.
        Assert.Equal("\"' -3\"", LocalStore.CsvCell(" -3"));
        Assert.Equal("\"\"", LocalStore.CsvCell(null));
        Assert.Equal("未知状态", LocalStore.StatusText("odd"));
    }
}
