/*
 * Bit flags: Details is 1 and Consolidation is 2, DetailsAndConsolidation is 3 with both bits set,
 * and None is 0.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.Parameters;

[Flags]
public enum DisplayTypeEnum
{
    None = 0,
    Details = 1 << 0,
    Consolidation = 1 << 1,
    [Display(Name = "Details & Consolidation")]
    DetailsAndConsolidation = Details | Consolidation
}
