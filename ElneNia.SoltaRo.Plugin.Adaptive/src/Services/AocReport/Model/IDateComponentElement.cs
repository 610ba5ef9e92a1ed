/*
 * Date component read by GetTimeFromComponents: duration types, offset, calendar and whether it is
 * relative.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;

public interface IDateComponentElement
{
    int ParentDurationTypeId { get; }
    int DurationTypeId { get; }
    int Offset { get; }
    bool IsRelative { get; }
    int CalendarId { get; }
}
