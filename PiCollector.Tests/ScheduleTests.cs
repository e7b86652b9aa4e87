/*
 * Checks the collection schedule at UTC+8: a booked one-time test's state across its due window,
 * the daily slot list and its switch to four slots a day at a given "since" moment, the next slot
 * after a time, and slot ids and display text. Ids and display text come out in UTC+8 whatever
 * offset the input carries.
 */
namespace PiCollector.Tests;

public class ScheduleTests
{
    /// <summary>
    /// Builds a wall time on a fixed month at UTC+8, so expected slots read as local times.
    /// </summary>
    private static DateTimeOffset Beijing(int day, int hour, int minute = 0) =>
        new(2026, 5, day, hour, minute, 0, CollectionSchedule.BeijingOffset);

    [Fact]
    public void BookedTestIsWaitingThenDueThenMissedOrCompleted()
    {
        // As TestScheduleForm books it: a UTC+8 wall time.
        var test = new OneTimeTest("test-1", new DateTimeOffset(2026, 5, 1, 9, 30, 0, CollectionSchedule.BeijingOffset));
        // DateTimeOffset equality compares instants, so this checks the moment (09:30 at +8 is
        // 01:30 UTC), not which offset At stores.
        Assert.Equal(new DateTimeOffset(2026, 5, 1, 1, 30, 0, TimeSpan.Zero), test.At);
        // The window is inclusive at both ends: one tick before At is waiting, At through At+15
        // min is due, and one tick after that is missed.
        Assert.Equal("waiting", CollectionSchedule.TestState(test, test.At.AddTicks(-1), false));
        Assert.Equal("due", CollectionSchedule.TestState(test, test.At, false));
        Assert.Equal("due", CollectionSchedule.TestState(test, test.At.AddMinutes(15), false));
        Assert.Equal("missed", CollectionSchedule.TestState(test, test.At.AddMinutes(15).AddTicks(1), false));
        // The completed flag wins even a day after the due window has closed.
        Assert.Equal("completed", CollectionSchedule.TestState(test, test.At.AddDays(1), true));
    }

    [Fact]
    public void SlotsSwitchAtFourDailySinceAndCrossBeijingMidnight()
    {
        var since = Beijing(2, 0);
        // Slots before since (day 2 00:00) follow the earlier pattern, 15:00 and 21:00, and from
        // since on follow the four-a-day pattern of 06:00, 12:00, 18:00 and 23:50. The end bound
        // of 23:59 still includes 23:50.
        var slots = CollectionSchedule.Slots(Beijing(1, 0), Beijing(2, 23, 59), since).ToArray();
        Assert.Equal(new[] { Beijing(1, 15), Beijing(1, 21), Beijing(2, 6), Beijing(2, 12), Beijing(2, 18), Beijing(2, 23, 50) }, slots);
        // Given in UTC, 15:00 UTC on 1 May is 23:00 in Beijing: the next slots are 23:50 and then 06:00 on 2 May.
        var utc = new DateTimeOffset(2026, 5, 1, 15, 0, 0, TimeSpan.Zero);
        // Without since, only the four-a-day pattern applies; the end is 23:00 + 8 h, which is
        // 07:00 on day 2 in Beijing, so 06:00 is included.
        Assert.Equal(new[] { Beijing(1, 23, 50), Beijing(2, 6) }, CollectionSchedule.Slots(utc, utc.AddHours(8)));
    }

    [Fact]
    public void NextIsStrictlyAfterNow()
    {
        // Starting exactly on a slot returns the following one, and 23:50 rolls over to 06:00 the
        // next day.
        Assert.Equal(Beijing(1, 12), CollectionSchedule.Next(Beijing(1, 6)));
        Assert.Equal(Beijing(2, 6), CollectionSchedule.Next(Beijing(1, 23, 50)));
    }

    [Fact]
    public void IdsAndDisplayUseBeijingTime()
    {
        var slot = new DateTimeOffset(2026, 5, 1, 16, 0, 0, TimeSpan.Zero);
        // 16:00 UTC is 00:00 the next day at +8, so the id takes the UTC+8 date and time; the same
        // instant viewed at -5 gives the same id.
        Assert.Equal("dev-20260502-0000", CollectionSchedule.ScheduledId("dev", slot));
        Assert.Equal(CollectionSchedule.ScheduledId("dev", slot), CollectionSchedule.ScheduledId("dev", slot.ToOffset(TimeSpan.FromHours(-5))));
        Assert.Equal("2026-05-02 00:00:00", CollectionSchedule.Display(slot));
        // A missing time displays as a dash.
        Assert.Equal("—", CollectionSchedule.Display(null));
    }
}
