namespace PiCollector.Tests;

public sealed class PolicyTests
{
    [Fact]
    public void NamesResolveByOverrideThenSwapThenOriginal()
    {
        var config = new CollectorConfig { NicknameOverrides = new() { [NamePolicy.Key("@a", "明 王")] = "王小明" } };
        Assert.Equal(("王小明", "manual"), NamePolicy.Resolve("明 王", "@a", config));
        Assert.Equal(("王明", "chinese_order"), NamePolicy.Resolve(" 明 王 ", "@b", config));
        Assert.Equal(("明 王", "original"), NamePolicy.Resolve("明 王", "@b", config with { NormalizeChineseNames = false }));
        Assert.Equal(("Wang Ming", "original"), NamePolicy.Resolve("Wang Ming", null, config));
        Assert.Equal("\n明", NamePolicy.Key(null, "明"));
    }

    [Fact]
    public void CorrectKeepsTheFirstRawNameAndRefusesBadInput()
    {
        var record = StoreTests.Record("r1") with { Nickname = "王明", SyncStatus = "synced" };
        var once = NamePolicy.Correct(record, " 王小明 ");
        var twice = NamePolicy.Correct(once, "小明");
        Assert.Equal(("小明", "王明", "manual", "pending"), (twice.Nickname, twice.RawNickname, twice.NameSource, twice.SyncStatus));
        Assert.Throws<ArgumentException>(() => NamePolicy.Correct(record with { Status = "failed" }, "x"));
        Assert.Throws<ArgumentException>(() => NamePolicy.Correct(record with { Nickname = null }, "x"));
        Assert.Throws<ArgumentException>(() => NamePolicy.Correct(record, "  "));
        Assert.Throws<ArgumentException>(() => NamePolicy.Correct(record, new string('名', 61)));
        Assert.Throws<ArgumentException>(() => NamePolicy.Correct(record, "王\t明"));
    }

    [Fact]
    public void PageTextMasksOrdersAndCuts()
    {
        List<TextLine> lines = [ReaderTests.L("账号 12345678", 50, 10, 90, 20), ReaderTests.L("Menu", 10, 10, 40, 20), ReaderTests.L(" ", 0, 0, 1, 1), ReaderTests.L("Top", 0, 1, 1, 2)];
        Assert.Equal("Top Menu 账号 12****78", Diagnostics.PageText(lines));
        Assert.Equal("Top M…", Diagnostics.PageText(lines, 5));
        Assert.Equal("（空白）", Diagnostics.PageText([]));
        Assert.Equal("读取奖励", Diagnostics.StepName(" 读取奖励… "));
    }

    [Fact]
    public void PruneKeepsTheNewestTen()
    {
        var folder = Directory.CreateTempSubdirectory("picollector-").FullName;
        try
        {
            for (var i = 10; i < 25; i++) File.WriteAllText(Path.Combine(folder, $"shot-{i}.png"), "");
            File.WriteAllText(Path.Combine(folder, "note.txt"), "");
            Diagnostics.Prune(folder);
            Assert.Equal(Enumerable.Range(15, 10).Select(i => $"shot-{i}.png").Append("note.txt").Order(),
                Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public async Task RuntimeIsPreparedOnlyWhenMissing()
    {
        var installs = 0;
        Task<RuntimeResult> Ensure(RuntimeState state, int code, RuntimeState after = RuntimeState.Ready) =>
            RuntimePreparation.EnsureAsync(new(state, "原因"), () => { installs++; return Task.FromResult(code); }, () => new(after, "仍缺少"));

        Assert.Equal(new RuntimeResult(true, false, "运行环境已就绪。"), await Ensure(RuntimeState.Ready, 0));
        Assert.Equal(new RuntimeResult(false, false, "原因"), await Ensure(RuntimeState.Unsupported, 0));
        Assert.Equal(0, installs);
        Assert.True((await Ensure(RuntimeState.MissingRuntime, 3010)).RestartRequired);
        Assert.True((await Ensure(RuntimeState.MissingRuntime, 1641)).RestartRequired);
        Assert.StartsWith("安装已取消", (await Ensure(RuntimeState.MissingRuntime, 1223)).Message);
        Assert.StartsWith("安装已取消", (await Ensure(RuntimeState.MissingRuntime, 1602)).Message);
        Assert.Contains("代码 5", (await Ensure(RuntimeState.MissingRuntime, 5)).Message);
        Assert.True((await Ensure(RuntimeState.MissingRuntime, 1638)).Ready);
        var still = await Ensure(RuntimeState.MissingRuntime, 0, RuntimeState.IncompletePackage);
        Assert.False(still.Ready);
        Assert.EndsWith("\n仍缺少", still.Message);
        Assert.Equal(7, installs);
    }
}
