/*
 * Declares the internal class FilterOverride, which has no members.
 */
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation
{
    class FilterOverride
    {
    }
}
