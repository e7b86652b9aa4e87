/*
 * Turns a runtime probe into a ready, restart-required or failed result. The installer runs only
 * when the probe reports a missing runtime, and the runtime is probed again after an accepted exit
 * code.
 */
namespace PiCollector.Core;

public sealed record RuntimeProbe(RuntimeState State, string Message = "");
public sealed record RuntimeResult(bool Ready, bool RestartRequired, string Message);

public static class RuntimePreparation
{
    public static async Task<RuntimeResult> EnsureAsync(RuntimeProbe initial,
        Func<Task<int>> install, Func<RuntimeProbe> probe)
    {
        if (initial.State == RuntimeState.Ready)
            return new(true, false, "运行环境已就绪。");
        if (initial.State != RuntimeState.MissingRuntime) return new(false, false, initial.Message);
        var code = await install();
        // These exit codes mean the install succeeded but Windows must restart before the runtime
        // can be used.
        if (code is 3010 or 1641)
            return new(false, true, "运行库安装完成，需要重启 Windows。请保存其他工作，重启后重新打开采集端。");
        if (code is 1223 or 1602)
            return new(false, false, "安装已取消。点击“重试准备”后，在 Windows 授权窗口选择“是”。");
        // Only 0 and 1638 go on to the re-probe; any other code is reported back together with its
        // value.
        if (code != 0 && code != 1638)
            return new(false, false, $"运行库安装未完成（代码 {code}）。可查看安装日志，处理后点击“重试准备”。");
        var check = probe();
        if (check.State == RuntimeState.Ready)
            return new(true, false, "运行环境已就绪。");
        return new(false, false, "安装后识别引擎仍未加载成功。请确认使用完整运行包、文件未被隔离，并检查 Windows 版本。\n" + check.Message);
    }
}
