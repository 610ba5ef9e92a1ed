/*
 * Maps a given DateTime to another date; each implementation sets the rule.
 */
using System;

namespace  ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport
{
    public interface IRelativeStartDate
    {
        DateTime GetDate(DateTime date);
    }
}
