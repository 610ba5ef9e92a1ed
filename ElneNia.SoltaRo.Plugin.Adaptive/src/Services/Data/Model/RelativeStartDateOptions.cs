/*
 * Works out a start date and a short readable summary from one set of settings: a fixed absolute
 * date, the caller's own date, or a date relative to "now" that is rounded and then offset.
 * GetDate and GetSummary read the same six properties but never call each other. The settings
 * arrive through the save-model constructor, leave through GetSaveModel, and Clone copies all six
 * into a new instance.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport;
using System;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Model
{
    public class RelativeStartDateOptions : IRelativeStartDate
    {
        public RelativeStartDateOptions()
        {
        }

        public RelativeStartDateOptions(SaveRelativeStartDateOptions model)
        {
            OffsetValue = model.OffsetValue;
            OffsetUnit = model.OffsetUnit;
            RoundDate = model.RoundDate;
            DateOverride = model.DateOverride;
            AbsoluteStartDate = model.AbsoluteStartDate;
            OverrideDateTimeNow = model.OverrideDateTimeNow;
        }

        public DateOverrideType DateOverride { get; set; }
        public RoundDateType RoundDate { get; set; }
        public int OffsetValue { get; set; }
        public OffsetUnitType OffsetUnit { get; set; }
        /// <summary>
        /// Defaults to the moment of construction, time of day included; the save-model constructor
        /// overwrites it.
        /// </summary>
        public DateTime AbsoluteStartDate { get; set; } = DateTime.Now;
        /// <summary>
        /// When set, this replaces DateTime.Now as the base for relative dates, which makes GetDate
        /// repeatable.
        /// </summary>
        public DateTime? OverrideDateTimeNow { get; set; }

        public DateTime GetDate(DateTime defaultDate)
        {
            // None ignores every other field and returns the caller's date unchanged.
            if (DateOverride == DateOverrideType.None) return defaultDate;
            if (DateOverride == DateOverrideType.Absolute) return AbsoluteStartDate;
            // Any override other than None and Absolute takes this path, and the time of day is
            // kept through every later step.
            var dtNow = OverrideDateTimeNow ?? DateTime.Now;
            // Round
            if (RoundDate == RoundDateType.BeginningWeek)
                dtNow = dtNow.AddDays(-(int)dtNow.DayOfWeek);
            // BeginningWeek goes back by DayOfWeek, where Sunday is 0, so a Wednesday (3) moves
            // back three days to Sunday. BeginningMonth on day 17 adds -16 days to reach day 1.
            if (RoundDate == RoundDateType.BeginningMonth)
                dtNow = dtNow.AddDays((1 - dtNow.Day));

            // Offset 
            if (OffsetUnit == OffsetUnitType.Days && OffsetValue != 0)
                dtNow = dtNow.AddDays(OffsetValue);
            // AddMonths and AddYears clamp to the target month's length, so the 31st plus one
            // month in a 30-day month gives the 30th.
            if (OffsetUnit == OffsetUnitType.Months && OffsetValue != 0)
                dtNow = dtNow.AddMonths(OffsetValue);
            if (OffsetUnit == OffsetUnitType.Years && OffsetValue != 0)
                dtNow = dtNow.AddYears(OffsetValue);

            // EndMonth runs after the offset, so it lands on the last day of the offset month. It
            // goes to day 1, adds a month, then steps back one day. For example, any day in a
            // 30-day month ends on day 30.
            if (RoundDate == RoundDateType.EndMonth)
            {
                var tempDate = dtNow.AddDays(1 - dtNow.Day);
                tempDate = tempDate.AddMonths(1);
                dtNow = tempDate.AddDays(-1); 
            }

            return dtNow;
        }

        public RelativeStartDateOptions Clone()
        {
            return new RelativeStartDateOptions()
            {
                OffsetValue = OffsetValue,
                OffsetUnit = OffsetUnit,
                RoundDate = RoundDate,
                DateOverride = DateOverride,
                AbsoluteStartDate = AbsoluteStartDate,
                OverrideDateTimeNow = OverrideDateTimeNow,
            };
        }

        public string GetSummary()
        {
            if (DateOverride == DateOverrideType.None)
                return string.Empty;
            if (DateOverride == DateOverrideType.Absolute)
                return "Start date: " + AbsoluteStartDate.ToShortDateString();

            if (DateOverride == DateOverrideType.Relative)
            {
                // Round types other than these four give an empty prefix.
                var beginning = RoundDate == RoundDateType.Today ? "Today" : (RoundDate == RoundDateType.BeginningMonth ? "Beginning of Month" : (RoundDate == RoundDateType.EndMonth ? "End of Month" : (RoundDate == RoundDateType.BeginningWeek ? "Beginning of Week" : "")));

                if (OffsetValue == 0)
                    return $"{beginning}";
                // Offsets of ±1 use singular wording.
                if (OffsetValue == -1)
                    return $"{beginning} previous {(OffsetUnit == OffsetUnitType.Days ? "Day" : OffsetUnit == OffsetUnitType.Years ? "Year" : "Month")}";
                // Any unit other than Days or Years is worded as Month.
                if (OffsetValue == 1)
                    return $"{beginning} next {(OffsetUnit == OffsetUnitType.Days ? "Day" : OffsetUnit == OffsetUnitType.Years ? "Year" : "Month")}";

                if (OffsetValue < 0)
                    return $"{beginning} minus {-OffsetValue} {(OffsetUnit == OffsetUnitType.Days ? "Days" : OffsetUnit == OffsetUnitType.Years ? "Years" : "Months")}";
                if (OffsetValue > 0)
                    return $"{beginning} plus {OffsetValue} {(OffsetUnit == OffsetUnitType.Days ? "Days" : OffsetUnit == OffsetUnitType.Years ? "Years" : "Months")}";
            }

            // Reached only for DateOverride values other than None, Absolute and Relative, because
            // the Relative branch returns for every OffsetValue.
            return string.Empty;
        }

        /// <summary>
        /// Mirrors the save-model constructor field for field, so a round trip keeps all six
        /// settings.
        /// </summary>
        public SaveRelativeStartDateOptions GetSaveModel()
        {
            return new SaveRelativeStartDateOptions()
            {
                OffsetValue = OffsetValue,
                OffsetUnit = OffsetUnit,
                RoundDate = RoundDate,
                DateOverride = DateOverride,
                AbsoluteStartDate = AbsoluteStartDate,
                OverrideDateTimeNow = OverrideDateTimeNow,
            };
        }
    }
}
