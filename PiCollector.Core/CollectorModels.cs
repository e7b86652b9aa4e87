/*
 * Holds the per-computer settings that LocalStore saves as config.json. Click targets are stored
 * as fractions of the window size and are tied to the size recorded at calibration. ForWindow
 * drops calibrated targets when the window no longer matches that size, and Validate checks every
 * value before a save.
 */
namespace PiCollector.Core;

public record RelativePoint(double X, double Y);

public sealed record CollectorConfig
{
    public int SchemaVersion { get; init; } = 1;
    /// <summary>
    /// Each new instance gets a fresh id. A device_id present in the loaded file replaces it.
    /// </summary>
    public string DeviceId { get; init; } = Guid.NewGuid().ToString("N");
    public string DeviceCode { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public bool ScheduleEnabled { get; init; }
    public DateTimeOffset? EnabledAt { get; init; }
    public DateTimeOffset? FourDailySince { get; init; }
    public OneTimeTest? PendingTest { get; init; }
    public bool StartWithWindows { get; init; }
    public bool UseCalibratedPositions { get; init; }
    public RelativePoint? PiAppPoint { get; init; }
    public int CalibrationWidth { get; init; }
    public int CalibrationHeight { get; init; }
    public bool NormalizeChineseNames { get; init; } = true;
    public Dictionary<string, string> NicknameOverrides { get; init; } = [];
    /// <summary>
    /// Defaults are fractions of window width and height, and ForWindow also uses them as reset
    /// values.
    /// </summary>
    public RelativePoint MenuPoint { get; init; } = new(.344, .091);
    public RelativePoint BackPoint { get; init; } = new(.335, .096);
    public RelativePoint GreenPoint { get; init; } = new(.960, .401);

    /// <summary>
    /// A matching size returns this instance unchanged. Otherwise, for example calibrated at
    /// 1280×720 but now 1920×1080, the app point is cleared, calibrated positions are switched off
    /// and the three button points revert to their defaults.
    /// </summary>
    public CollectorConfig ForWindow(int width, int height) =>
        CalibrationWidth == width && CalibrationHeight == height ? this :
        this with
        {
            PiAppPoint = null,
            UseCalibratedPositions = false,
            MenuPoint = new CollectorConfig().MenuPoint,
            BackPoint = new CollectorConfig().BackPoint,
            GreenPoint = new CollectorConfig().GreenPoint
        };

    public void Validate()
    {
        // \A and \z anchor the whole string, so a trailing newline is rejected. The first
        // character must be a letter, digit or CJK ideograph, followed by up to 31 characters that
        // may also be _ or -.
        if (!System.Text.RegularExpressions.Regex.IsMatch(DeviceCode,
                @"\A[A-Za-z0-9\u3400-\u4dbf\u4e00-\u9fff][A-Za-z0-9\u3400-\u4dbf\u4e00-\u9fff_-]{0,31}\z"))
        {
            throw new ArgumentException("电脑编号支持 1～32 位中文、英文字母、数字、短横线或下划线，须以中文、字母或数字开头，例如 新加坡01。");
        }
        if (string.IsNullOrWhiteSpace(DeviceName) || DeviceName.Trim().Length > 60)
        {
            throw new ArgumentException("请填写 1～60 个字符的电脑名称。");
        }
        foreach (var point in new[] { MenuPoint, BackPoint, GreenPoint })
        {
            // Each point must be a finite fraction from 0 to 1 inclusive, so NaN or infinity from
            // an edited file is rejected.
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y) ||
                point.X is < 0 or > 1 || point.Y is < 0 or > 1)
            {
                throw new ArgumentException("按钮校准位置无效，请重新校准。");
            }
        }
        if (PiAppPoint is { } program &&
            (!double.IsFinite(program.X) || !double.IsFinite(program.Y) ||
             program.X is < 0 or > 1 || program.Y is < 0 or > 1))
        {
            throw new ArgumentException("Pi App 校准位置无效。");
        }
        // An explicit null in the JSON can leave the dictionary null, so it is checked before its
        // entries.
        if (NicknameOverrides is null ||
            NicknameOverrides.Any(x => string.IsNullOrWhiteSpace(x.Key) ||
                string.IsNullOrWhiteSpace(x.Value) || x.Value.Length > 60))
        {
            throw new ArgumentException("姓名修正配置无效。");
        }
    }
}
