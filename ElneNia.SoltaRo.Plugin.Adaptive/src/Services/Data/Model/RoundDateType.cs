/*
 * Anchor points a date can be rounded to, from Today through End of Month, each labelled by a
 * Display name.
 */
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Model
{
    public enum RoundDateType
    {
        [Display(Name = "Today")] Today,
        [Display(Name = "Beginning of Week")] BeginningWeek,
        [Display(Name = "Beginning of Month")] BeginningMonth,
        [Display(Name = "End of Month")] EndMonth,
    }
}
