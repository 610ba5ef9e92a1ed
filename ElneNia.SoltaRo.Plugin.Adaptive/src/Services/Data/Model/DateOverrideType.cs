using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Model
{
    /// <summary>
    /// None is the first member and so the default; values not set explicitly leave the date as it
    /// is.
    /// </summary>
    public enum DateOverrideType
    {
        [Display(Name = "Do Not Override")] None,
        [Display(Name = "Absolute Date")] Absolute,
        [Display(Name = "Relative Date")] Relative,
        // The job options view names the relative mode Dynamic.
        [Display(Name = "Relative Date")] Dynamic = Relative
    }
}
