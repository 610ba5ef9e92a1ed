/*
 * A plain settable model of relative start date settings: an absolute date, an override kind,
 * rounding, a numeric offset with its unit, and a nullable OverrideDateTimeNow.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Model;


namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel;

public class SaveRelativeStartDateOptions
{
    public DateTime AbsoluteStartDate { get; set; }
    public DateOverrideType DateOverride { get; set; }
    public RoundDateType RoundDate { get; set; }
    public int OffsetValue { get; set; }
    public OffsetUnitType OffsetUnit { get; set; }
    public DateTime? OverrideDateTimeNow { get; set; }
}
