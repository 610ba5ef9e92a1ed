using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cronos;
using CronExpressionDescriptor;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Scheduling;

/// <summary>
/// A schedule: the jobs (ItemList) that start when its cron expression (Frequency) comes round,
/// with their parameter overrides and notification. FilterDays holds dates or date ranges
/// ("d-d", in the current culture's short date format) that the FilterDaysMode includes or
/// excludes. RunNowFlag asks for one run at the next check.
/// </summary>
public partial class ScheduledItem
{
    public string Id { get; set; }
    public bool Enabled { get; set; }
    public bool NotificationFailureOnly { get; set; }
    public bool FrequencyAdvancedMode { get; set; }
    public FilterDaysModeEnum FilterDaysMode { get; set; }
    public bool HoldForDelivery { get; set; }
    public DateTimeOffset? LastRunTime { get; set; }
    public DateTimeOffset? LastActualRunTime { get; set; }
    public bool RunNowFlag { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Notification { get; set; } = string.Empty;
    public string Frequency { get; set; } = string.Empty;
    public List<string> FilterDays { get; set; } = new();
    public List<string> ItemList { get; set; } = new();
    public List<SaveJobParameterModel> ParameterOverrides { get; set; } = new();

    public ScheduledItem()
    {
    }

    public ScheduledItem(SaveScheduledItemModel model)
    {
        Id = model.Id;
        Enabled = model.Enabled;
        NotificationFailureOnly = model.NotificationFailureOnly;
        FrequencyAdvancedMode = model.FrequencyAdvancedMode;
        FilterDaysMode = model.FilterDaysMode;
        HoldForDelivery = model.HoldForDelivery;
        LastRunTime = model.LastRunTime;
        LastActualRunTime = model.LastActualRunTime;
        RunNowFlag = model.RunNowFlag;
        Name = model.Name ?? string.Empty;
        Notification = model.Notification ?? string.Empty;
        Frequency = model.Frequency ?? string.Empty;
        FilterDays = model.FilterDays ?? new();
        ItemList = model.ItemList ?? new();
        ParameterOverrides = model.ParameterOverrides ?? new();
    }

    public SaveScheduledItemModel ToSaveModel()
    {
        return new SaveScheduledItemModel
        {
            Id = Id,
            Enabled = Enabled,
            NotificationFailureOnly = NotificationFailureOnly,
            FrequencyAdvancedMode = FrequencyAdvancedMode,
            FilterDaysMode = FilterDaysMode,
            HoldForDelivery = HoldForDelivery,
            LastRunTime = LastRunTime,
            LastActualRunTime = LastActualRunTime,
            RunNowFlag = RunNowFlag,
            Name = Name,
            Notification = Notification,
            Frequency = Frequency,
            FilterDays = FilterDays,
            ItemList = ItemList,
            ParameterOverrides = ParameterOverrides
        };
    }

    /// <summary>
    /// The frequency in words ("At 08:00 AM, only on Monday"), or "Not specified" when it does not
    /// parse.
    /// </summary>
    public string GetFrequencyMessage()
    {
        try
        {
            CronExpression.Parse(Frequency);
            return ExpressionDescriptor.GetDescription(Frequency);
        }
        catch (Exception)
        {
            return "Not specified";
        }
    }

    /// <summary>
    /// The next occurrence after the last run (after now when it never ran) on a day that passes
    /// the filter, in local time; null when the frequency does not parse.
    /// </summary>
    public DateTime? GetNextRunTime()
    {
        try
        {
            var expression = CronExpression.Parse(Frequency);
            var from = LastRunTime ?? DateTimeOffset.Now;
            var next = expression.GetNextOccurrence(from, TimeZoneInfo.Local);
            for (var i = 0; i < 3660 && next != null && !IsDayAllowed(next.Value.LocalDateTime.Date); i++)
                next = expression.GetNextOccurrence(new DateTimeOffset(next.Value.LocalDateTime.Date.AddDays(1)), TimeZoneInfo.Local, true);
            return next?.LocalDateTime;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the schedule should start its jobs at the given time: when RunNowFlag is set, or
    /// when it is enabled, its next occurrence has come and the day passes the filter. A schedule
    /// that never ran first records the time as its baseline (see CheckSchedules) and is not due.
    /// </summary>
    public bool IsDue(DateTimeOffset now)
    {
        if (RunNowFlag)
        {
            return true;
        }

        if (!Enabled || LastRunTime == null)
        {
            return false;
        }

        var nextRunTime = GetNextRunTime();
        return nextRunTime != null && nextRunTime.Value <= now.LocalDateTime && IsDayAllowed(nextRunTime.Value.Date);
    }

    /// <summary>
    /// True when every non-empty entry is a date or a "from-to" date range.
    /// </summary>
    public bool ValidateFilterDays()
    {
        return FilterDays.Where(x => !string.IsNullOrWhiteSpace(x)).All(x => ParseFilterDay(x) != null);
    }

    private bool IsDayAllowed(DateTime day)
    {
        if (FilterDaysMode == FilterDaysModeEnum.Disabled)
        {
            return true;
        }

        var listed = FilterDays.Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(ParseFilterDay)
            .Any(x => x != null && day >= x.Value.From && day <= x.Value.To);
        return FilterDaysMode == FilterDaysModeEnum.Inclusion ? listed : !listed;
    }

    private static (DateTime From, DateTime To)? ParseFilterDay(string entry)
    {
        var parts = entry.Trim().Split('-', StringSplitOptions.TrimEntries);
        if (parts.Length > 2)
        {
            return null;
        }

        if (!DateTime.TryParse(parts[0], CultureInfo.CurrentCulture, DateTimeStyles.None, out var from))
        {
            return null;
        }

        var to = from;
        if (parts.Length == 2 && !DateTime.TryParse(parts[1], CultureInfo.CurrentCulture, DateTimeStyles.None, out to))
        {
            return null;
        }

        return (from.Date, to.Date);
    }
}
