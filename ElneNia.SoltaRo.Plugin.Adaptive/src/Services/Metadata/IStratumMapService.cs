/*
 * Resolves time periods and strata by id, finds the previous period and the default input level,
 * and turns a report date into periods, either from date components as Element lists or from a
 * duration type and offset. RootPeriods and RootStratum are settable state shared through the
 * interface.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Time.Response;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;

public interface IStratumMapService
{
    List<AIPeriod> RootPeriods { get; set; }
    AIStratum RootStratum { get; set; }

    List<AIPeriod> GetPeriodsByStratumId(int stratumId);
    AIPeriod GetPeriodById(int periodId);
    AIStratum GetStratumById(int stratumId);
    AIPeriod GetPreviousPeriod(AIPeriod tuplePeriod);
    int GetDefaultPeriodInputLevel();
    List<Element> GetTimeFromComponents(DateTime reportDate, List<AocReport.Model.IDateComponentElement> dateComponents);
    AIStratum GetStratum(Element element);
    AIPeriod GetRelativePeriodWithOffset(DateTime reportDate, int durationTypeId, int offset);
}
