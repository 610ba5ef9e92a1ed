/*
 * Formula removal options with Display names for the user interface. The values run None = 0,
 * RemoveAll = 1, RemoveTM1 = 2 and KeepDBS = 3, and Disabled is the same value 0 with the same
 * display name.
 */
using System.ComponentModel.DataAnnotations;


namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types
{
    public enum RemoveFormulasEnum
    {
        [Display(Name = "Keep All Formulas")]
        None = 0,
        [Display(Name = "Remove All Formulas")]
        RemoveAll,
        [Display(Name = "Remove Provider Formulas")]
        RemoveTM1,
        [Display(Name = "Remove Provider Formulas (except input)")]
        KeepDBS,
        // The output options summary names the keep-all default Disabled.
        [Display(Name = "Keep All Formulas")]
        Disabled = None,
    }
}
