namespace PiCollector.Tests;

public class ScheduleTests
{
    [Fact]
    public void NextIsTheFirstSlotStrictlyAfterNow()
    {
        var now = new DateTimeOffset(2026, 5, 1, 6, 0, 0, CollectionSchedule.BeijingOffset);
        Assert.Equal(now.AddHours(6), CollectionSchedule.Next(now));
    }
}
