/*
 * Units a date offset can be counted in, each labelled by its Display name.
 */
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Model;

public enum OffsetUnitType
{
    [Display(Name = "Days")] Days,
    [Display(Name = "Months")] Months,
    [Display(Name = "Years")] Years,
}
