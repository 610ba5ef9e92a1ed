using ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;

namespace ElneNia.SoltaRo.BusinessLayer.Tests;

public class SchedulingTests
{
    [Fact]
    public void ScheduledItem_IsDueWhenItsOccurrenceHasComeAndTheDayPassesTheFilter()
    {
        var now = DateTimeOffset.Now;
        var today = now.LocalDateTime.ToShortDateString();
        ScheduledItem Every5Minutes() => new() { Enabled = true, Frequency = "*/5 * * * *", LastRunTime = now.AddMinutes(-10) };

        Assert.True(Every5Minutes().IsDue(now));
        Assert.False(new ScheduledItem { Enabled = true, Frequency = "*/5 * * * *", LastRunTime = now }.IsDue(now.AddMinutes(-1)));
        Assert.False(new ScheduledItem { Enabled = true, Frequency = "*/5 * * * *" }.IsDue(now));

        var disabled = Every5Minutes();
        disabled.Enabled = false;
        Assert.False(disabled.IsDue(now));
        disabled.RunNowFlag = true;
        Assert.True(disabled.IsDue(now));

        var excluded = Every5Minutes();
        excluded.FilterDaysMode = FilterDaysModeEnum.Exclusion;
        excluded.FilterDays = new List<string> { today };
        Assert.False(excluded.IsDue(now));
        excluded.FilterDaysMode = FilterDaysModeEnum.Inclusion;
        Assert.True(excluded.IsDue(now));

        excluded.FilterDays = new List<string> { $"{today}-{now.LocalDateTime.AddDays(2).ToShortDateString()}", "not a date" };
        Assert.False(excluded.ValidateFilterDays());
    }

    [Fact]
    public void ScheduledItem_DescribesItsFrequency()
    {
        Assert.Equal("At 08:00, only on Monday", new ScheduledItem { Frequency = "0 8 * * 1" }.GetFrequencyMessage());
        Assert.Equal("Not specified", new ScheduledItem { Frequency = "not cron" }.GetFrequencyMessage());
    }
}
