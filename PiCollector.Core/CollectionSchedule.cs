/*
 * Works out the fixed daily collection slots in Beijing time (UTC+8), formats times for display,
 * builds per-slot ids and classifies one-off tests. Slots walks every Beijing calendar day from
 * from to to, tries six candidate times of day and keeps those in the schedule active at that
 * moment and inside the inclusive range. Next takes the first slot after now, and TestState relies
 * on the grace period in IsMissed.
 */
using System.Globalization;

namespace PiCollector.Core;

/// <summary>
/// 采集计划，所有时间按北京时间（UTC+8）计算和显示。
/// </summary>
public static class CollectionSchedule
{
    public static readonly TimeSpan BeijingOffset = TimeSpan.FromHours(8);
    public static DateTimeOffset Beijing(DateTimeOffset time) => time.ToOffset(BeijingOffset);

    /// <summary>
    /// A null time shows as a dash.
    /// </summary>
    public static string Display(DateTimeOffset? time)
        => time is { } value ? Beijing(value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// 返回 from 与 to 之间的计划槽位（北京时间）。fourDailySince 之前使用 15:00、21:00；
    /// 之后（或未指定时）使用 06:00、12:00、18:00、23:50。
    /// </summary>
    public static IEnumerable<DateTimeOffset> Slots(DateTimeOffset from, DateTimeOffset to, DateTimeOffset? fourDailySince = null)
    {
        // Using Beijing dates makes day boundaries fall at Beijing midnight, whatever offset from
        // and to carry.
        var date = Beijing(from).Date;
        var end = Beijing(to).Date;
        for (; date <= end; date = date.AddDays(1))
            foreach (var minutes in new[] { 360, 720, 900, 1080, 1260, 1430 })
            {
                var slot = new DateTimeOffset(date.AddMinutes(minutes), BeijingOffset);
                // Slots before fourDailySince keep only 15:00 and 21:00; from it on, or when it is
                // null, only 06:00, 12:00, 18:00 and 23:50.
                var active = !fourDailySince.HasValue || slot >= fourDailySince.Value
                    ? minutes is 360 or 720 or 1080 or 1430
                    : minutes is 900 or 1260;
                if (active && slot >= from && slot <= to) yield return slot;
            }
    }

    /// <summary>严格大于 now 的下一个槽位。</summary>
    public static DateTimeOffset Next(DateTimeOffset now) => Slots(now.AddTicks(1), now.AddDays(2)).First();

    /// <summary>临时测试状态：waiting/due/missed/completed。</summary>
    public static string TestState(OneTimeTest test, DateTimeOffset now, bool recorded)
        => recorded ? "completed" : now < test.At ? "waiting" : IsMissed(test.At, now) ? "missed" : "due";

    /// <summary>
    /// A slot counts as missed only when more than 15 minutes late; exactly 15 minutes is still
    /// due.
    /// </summary>
    public static bool IsMissed(DateTimeOffset slot, DateTimeOffset now) => now - slot > TimeSpan.FromMinutes(15);
    /// <summary>
    /// The id takes the form deviceId-yyyyMMdd-HHmm in Beijing time, so one slot gets the same id
    /// whatever offset it was given in.
    /// </summary>
    public static string ScheduledId(string deviceId, DateTimeOffset slot)
        => $"{deviceId}-{Beijing(slot):yyyyMMdd-HHmm}";
}
